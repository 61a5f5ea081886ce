/*
 * Dialog that identifies the occultation event a light curve belongs to, with every control built
 * in code. It has three tab pages (your My Events in OccultWatcher Cloud, an OWC search by
 * asteroid and date, and Occelmnts), plus a guidance label shown before any tab, one shared Use
 * button and Cancel. Prefill puts the light curve identity's asteroid and date into the inputs. A
 * caller may call ReturnTo before showing the form to set the start page and bring back the
 * previous choice; OnShown then opens that page. ShowPage starts a page's request when it is first
 * needed, and the light curve's own event is preselected in the lists. After OK, the choice is
 * read from SelectedEvent, PredictionElements, Prediction and IdentifiedFrom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Bralador.Addins.OccultationFitting.LocalOccult;
using Bralador.Model.Helpers;
using Bralador.Model.Helpers.LocalOccult;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	internal partial class frmIdentifyEvent : Form
	{
		/// <summary>
		/// Day counts offered for My Events. DEFAULT_MY_EVENTS_DAYS_BACK (14) is among them, so one
		/// radio button starts checked.
		/// </summary>
		private static readonly int[] MY_EVENTS_DAYS_BACK_CHOICES = { 7, 14, 30 };
		/// <summary>
		/// The tab index is the page number, so this order must match FIRST_PAGE, SEARCH_PAGE and
		/// MANUAL_PAGE.
		/// </summary>
		private static readonly string[] TAB_NAMES = { "My Events", "OWC Search", "Occelmnts" };
		private static readonly Color USE_BORDER = Color.FromArgb(110, 205, 110);
		private const int DEFAULT_MY_EVENTS_DAYS_BACK = 14;
		/// <summary>
		/// Window used by IsRecent for retrying an empty tagged-only search with all events.
		/// </summary>
		private const int UNTAGGED_RETRY_DAYS_BACK = 14;
		/// <summary>
		/// Passed to OccultWatcherCloud.FindEvents and shown in the date's tooltip.
		/// </summary>
		private const int SEARCH_DAYS_EITHER_SIDE = 2;
		/// <summary>
		/// Used only in the texts that describe Occult's prediction.
		/// </summary>
		private const double STAR_MAG_LIMIT = 16;
		/// <summary>
		/// Rows shown in the Occult list; it also sets the height of every page.
		/// </summary>
		private const int LIST_ROWS = 5;
		/// <summary>
		/// With NO_PAGE no tab is pressed and only the guidance label shows.
		/// </summary>
		private const int NO_PAGE = -1;
		private const int FIRST_PAGE = 0;
		private const int SEARCH_PAGE = 1;
		private const int MANUAL_PAGE = 2;
		private readonly CheckBox[] m_TabButtons;
		private readonly Panel m_PnlTabsLine;
		private readonly List<RadioButton> m_RbMyEventsDays = new List<RadioButton>();
		private readonly CheckBox m_CbxAlwaysMyEvents;
		private readonly Label m_LblChoose;
		private readonly Panel m_PnlFirstPage;
		private readonly Panel m_PnlSearchPage;
		private readonly Panel m_PnlManualPage;
		private readonly ListView m_LvMyEvents;
		private readonly Label m_LblMyEventsStatus;
		private readonly Button m_BtnRefreshMyEvents;
		/// <summary>
		/// Set by the first load, so picking the tab again does not reload. Refresh and a change of
		/// days still reload.
		/// </summary>
		private bool m_MyEventsRequested;
		/// <summary>
		/// Until the form is shown, radio button changes do not load My Events.
		/// </summary>
		private bool m_Shown;
		private readonly Button m_BtnCancel;
		private readonly Button m_BtnUseEvent;
		private readonly Label m_LblAsteroid;
		private readonly TextBox m_TbxAsteroid;
		private readonly Label m_LblDate;
		private readonly DateTimePicker m_DtpDate;
		private readonly CheckBox m_CbxTaggedOnly;
		private readonly Button m_BtnSearch;
		private readonly Label m_LblHint;
		private readonly ListView m_LvEvents;
		private readonly Label m_LblStatus;
		private readonly Button m_BtnOccult;
		private readonly ListView m_LvOccultEvents;
		private readonly TextBox m_TbxPrediction;
		private readonly Label m_LblManualStatus;
		private readonly OccultationEventIdentity m_Identity;
		private readonly IBraladorHost3 m_OwcHost;
		private readonly ISettingsStorageProvider m_SettingsProvider;
		private readonly bool m_OccultAvailable;
		private OwcEvent m_PredictionFromEvent;
		private string m_PredictionFromEventText;
		private OwcEvent[] m_OccultEvents = new OwcEvent[0];
		private readonly Dictionary<OwcEvent, string> m_OccultElements = new Dictionary<OwcEvent, string>();
		/// <summary>
		/// Shared by the OWC search, the Occult run and the prediction fetch, so a new one makes
		/// any pending one stale. My Events has its own counter, m_MyEventsRequest, so its load
		/// runs alongside them.
		/// </summary>
		private int m_RequestNumber;
		private OwcEvent[] m_Events = new OwcEvent[0];
		/// <summary>
		/// Set by ReturnTo and used once, in OnShown.
		/// </summary>
		private int m_StartPage = NO_PAGE;
		private bool m_Busy;
		private int m_Page = NO_PAGE;
		/// <summary>
		/// SearchKey of the last search started. It is null after a failure or a rejected key, so
		/// the next visit to the tab searches again.
		/// </summary>
		private string m_LastSearch;
		private OwcEvent[] m_MyEvents = new OwcEvent[0];
		private int m_MyEventsRequest;
		private OwcEvent m_PreviousEvent;
		/// <summary>
		/// A number JPL Horizons found for the light curve's asteroid name.
		/// m_AsteroidNumberLookedUp makes sure that lookup runs only once.
		/// </summary>
		private int? m_AsteroidNumberFound;
		private bool m_AsteroidNumberLookedUp;
		private bool m_LoadingMyEvents;
		/// <summary>
		/// An Occult event chosen before, to be put back into its list when the form is shown.
		/// </summary>
		private OwcEvent m_RestoreOccultEvent;

		/// <summary>
		/// Each radio button's Tag holds its day count as an int. The default is used if none is
		/// checked.
		/// </summary>
		private int MyEventsDaysBack
		{
			get
			{
				RadioButton selected = m_RbMyEventsDays.FirstOrDefault(x => x.Checked);
				return selected == null ? DEFAULT_MY_EVENTS_DAYS_BACK : (int)selected.Tag;
			}
		}

		public OwcEvent SelectedEvent { get; private set; }
		public DateTime? LightCurveTimeUtc { get; set; }
		public string LightCurveFolder { get; set; }
		public string PredictionElements { get; private set; }
		public OccelmntPrediction Prediction { get; private set; }
		public IdentifiedFrom IdentifiedFrom { get; private set; }

		/// <summary>Remembers the event chosen before, taken to the page it was taken from.</summary>
		public void ReturnTo(IdentifiedFrom from, OwcEvent previousEvent, string elements)
		{
			m_PreviousEvent = previousEvent;

			// With nothing chosen before, the start page depends on the remembered check box.
			if (previousEvent == null && string.IsNullOrEmpty(elements))
				m_StartPage = m_CbxAlwaysMyEvents.Checked ? FIRST_PAGE : NO_PAGE; // My Events is the one page to list at once
			else
				switch (from)
				{
					case IdentifiedFrom.OwcSearch: m_StartPage = SEARCH_PAGE; break;
					case IdentifiedFrom.Occult:
					case IdentifiedFrom.Manual: m_StartPage = MANUAL_PAGE; break;
					default: m_StartPage = FIRST_PAGE; break;
				}

			// Elements are put back only when landing on Occelmnts with an empty prediction box.
			if (m_StartPage == MANUAL_PAGE && m_TbxPrediction.Text.Trim().Length == 0 && !string.IsNullOrEmpty(elements))
			{
				m_TbxPrediction.Text = elements.Replace("\r\n", "\n").Replace("\n", "\r\n");
				if (from == IdentifiedFrom.Occult && previousEvent != null && previousEvent.IsFromOccult && m_OccultEvents.Length == 0)
				{
					// Went back from a chosen Occult event: the elements generated are put back, with the event
					m_RestoreOccultEvent = previousEvent;
					m_PredictionFromEvent = previousEvent;
					m_PredictionFromEventText = m_TbxPrediction.Text;
				}
			}
		}

		/// <summary>
		/// Matches on a non-empty Id and on the same source. An Occult-predicted event never
		/// matches an OWC event that has the same Id.
		/// </summary>
		private bool IsThePreviousEvent(OwcEvent ev)
		{
			return m_PreviousEvent != null && ev != null &&
			       !string.IsNullOrEmpty(ev.Id) && ev.Id == m_PreviousEvent.Id && ev.IsFromOccult == m_PreviousEvent.IsFromOccult;
		}

		public frmIdentifyEvent(OccultationEventIdentity identity, IBraladorHost3 owcHost, ISettingsStorageProvider settingsProvider)
		{
			BraladorLook.TintFormOnLoad(this);

			m_Identity = identity;
			m_OwcHost = owcHost;
			m_SettingsProvider = settingsProvider;
			PredictionElements = string.Empty;
			// Occult's availability is checked only once, here. It decides which controls show and
			// lets GenerateOccultPredictions run.
			OccultInstallation occult = LocalOccultPredictor.FindOccult(settingsProvider);
			m_OccultAvailable = occult != null && occult.IsAvailable;

			Text = "Identify the Event";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;

			// --- The asteroid and the date line ---
			m_LblAsteroid = new Label { Text = "Asteroid", Location = new Point(10, 15), AutoSize = true };
			m_TbxAsteroid = new TextBox { Location = new Point(62, 12), Size = new Size(193, 20) };
			m_LblDate = new Label { Text = "Event date", Location = new Point(270, 15), AutoSize = true };
			m_DtpDate = new DateTimePicker
			            {
			            	Location = new Point(332, 12),
			            	Size = new Size(110, 20),
			            	Format = DateTimePickerFormat.Custom,
			            	CustomFormat = "yyyy-MM-dd",
			            	ShowCheckBox = true
			            };
			m_CbxTaggedOnly = new CheckBox { Text = "Tagged events only", Location = new Point(455, 14), AutoSize = true, Checked = true };
			m_BtnSearch = new Button { Text = "Search OWC", Location = new Point(590, 10), Size = new Size(100, 23) };
			m_LblHint = new Label { Location = new Point(10, 40), Size = new Size(680, 15), ForeColor = SystemColors.GrayText };

			// --- Tabs across the top ---
			m_TabButtons = new CheckBox[3];
			int x = 10;
			for (int i = 0; i < m_TabButtons.Length; i++)
			{
				// page is copied each time round because a for loop's variable is shared by all
				// its iterations; without the copy every tab would open page 3.
				int page = i;
				// AutoCheck is off, so a tab's pressed state is set only by ShowPage, and clicking
				// the pressed tab does not release it.
				var tab = new CheckBox
				          {
				          	Appearance = Appearance.Button,
				          	AutoCheck = false,
				          	Text = TAB_NAMES[i],
				          	TextAlign = ContentAlignment.MiddleCenter,
				          	Location = new Point(x, 8),
				          	Size = new Size(110, 26)
				          };
				tab.Click += delegate { ShowPage(page); };
				m_TabButtons[i] = tab;
				x += tab.Width + 4;
			}
			m_CbxAlwaysMyEvents = new CheckBox
			                      {
			                      	Text = "Always search My Events on new entry",
			                      	AutoSize = true,
			                      	Visible = false, // only on the My Events page
			                      	Checked = TotaAddinSettings.Load(m_SettingsProvider).IdentifyEventStartsWithMyEvents
			                      };
			// Right-aligned to x = 690 using its preferred width.
			m_CbxAlwaysMyEvents.Location = new Point(690 - m_CbxAlwaysMyEvents.PreferredSize.Width, 13);
			// Each change loads the stored settings, sets this one flag and saves, so it is
			// remembered for later dialogs.
			m_CbxAlwaysMyEvents.CheckedChanged += delegate
			                                      {
			                                      	TotaAddinSettings settings = TotaAddinSettings.Load(m_SettingsProvider);
			                                      	settings.IdentifyEventStartsWithMyEvents = m_CbxAlwaysMyEvents.Checked;
			                                      	settings.Save(m_SettingsProvider);
			                                      };
			m_PnlTabsLine = new Panel
			                {
			                	Location = new Point(10, m_TabButtons[0].Bottom + 4),
			                	Size = new Size(680, 1),
			                	BackColor = SystemColors.ControlText
			                };

			int pageTop = m_PnlTabsLine.Bottom + 4;
			// One height is used for all three pages, based on a details ListView's row height so
			// it follows the font. For a font 13 px high, ListHeightForRows gives 112, and 60 +
			// 112 + 6 + 23 + 6 + 150 + 2 = 359.
			int listHeight = 60 + ListHeightForRows(new ListView { View = View.Details }, LIST_ROWS) + 6 + 23 + 6 + 150 + 2;

			m_LblChoose = new Label
			              {
			              	Text = "Choose where to look for the event:\r\n\r\n" +
			              	       "My Events - your Events in OccultWatcher Cloud. For an event of your own from the past month, try this first: your event is selected for you when it is clearly the light curve's. Tick 'Always search My Events on new entry' there to start with it every time.\r\n\r\n" +
			              	       "OWC Search - OccultWatcher Cloud's events of the asteroid around the date. The asteroid and the date are picked up from the light curve file and its folder when they tell; check them, and enter them if they are missing or not right, before the search.\r\n\r\n" +
			              	       "Occelmnts - the event's prediction (occelmnt elements), " +
			              	       (m_OccultAvailable ? "predicted with Occult on this computer or " : string.Empty) +
			              	       "pasted in from OWC or Occult - for an event OccultWatcher Cloud doesn't have.",
			              	Location = new Point(10, pageTop + 15),
			              	Size = new Size(680, 150),
			              	ForeColor = SystemColors.GrayText
			              };

			// --- My Events (your events of the past days chosen; the light curve's one picked for you) ---
			m_PnlFirstPage = new Panel { Location = new Point(0, pageTop), Size = new Size(700, listHeight), Visible = false };
			var lblMyEvents = new Label { Text = "Select a 'My Event' from the past", Location = new Point(10, 15), AutoSize = true };
			lblMyEvents.Font = new Font(lblMyEvents.Font, FontStyle.Bold);
			// How far back: the radio buttons follow the label
			int rbMyEventsLeft = lblMyEvents.Left + TextRenderer.MeasureText(lblMyEvents.Text, lblMyEvents.Font).Width + 24;
			foreach (int days in MY_EVENTS_DAYS_BACK_CHOICES)
			{
				var rb = new RadioButton
				         {
				         	Text = string.Format("{0} days", days),
				         	Tag = days,
				         	AutoSize = true,
				         	Location = new Point(rbMyEventsLeft, 13),
				         	Checked = days == DEFAULT_MY_EVENTS_DAYS_BACK
				         };
				// CheckedChanged fires for the button being unchecked as well, so only the newly
				// checked one reloads, and only after the form is shown.
				rb.CheckedChanged += delegate(object sender, EventArgs e) { if (((RadioButton)sender).Checked && m_Shown) LoadMyEvents(); };
				m_RbMyEventsDays.Add(rb);
				m_PnlFirstPage.Controls.Add(rb);
				// Each next radio button goes after the previous one's text width plus 34 px,
				// which leaves room for the circle.
				rbMyEventsLeft += TextRenderer.MeasureText(rb.Text, rb.Font).Width + 34;
			}
			m_BtnRefreshMyEvents = new Button { Text = "Refresh", Location = new Point(590, 10), Size = new Size(100, 23) };
			m_BtnRefreshMyEvents.Click += delegate { LoadMyEvents(); };
			m_PnlFirstPage.Controls.Add(m_BtnRefreshMyEvents);
			// Made one row high and then stretched to the bottom of its page.
			m_LvMyEvents = CreateEventsList(new Point(10, 40), 1);
			m_LvMyEvents.Height = listHeight - m_LvMyEvents.Top - 4;
			m_PnlFirstPage.Controls.AddRange(new Control[] { lblMyEvents, m_LvMyEvents });

			// --- OWC Search ---
			m_PnlSearchPage = new Panel { Location = new Point(0, pageTop), Size = new Size(700, listHeight), Visible = false };
			m_LvEvents = CreateEventsList(new Point(10, 60), 1);
			m_LvEvents.Height = listHeight - m_LvEvents.Top - 4;
			m_PnlSearchPage.Controls.AddRange(new Control[]
			                                  {
			                                  	m_LblAsteroid, m_TbxAsteroid, m_LblDate, m_DtpDate,
			                                  	m_CbxTaggedOnly,
			                                  	m_BtnSearch, m_LblHint,
			                                  	m_LvEvents
			                                  });

			// --- Occelmnts (Occult's prediction, the event's prediction, or typed) ---
			m_PnlManualPage = new Panel { Location = new Point(0, pageTop), Size = new Size(700, listHeight), Visible = false };
			m_BtnOccult = new Button
			              {
			              	Text = "Generate Occult Predictions",
			              	Location = new Point(520, 10),
			              	Size = new Size(170, 23),
			              	Visible = m_OccultAvailable
			              };
			// The Occult list keeps LIST_ROWS rows. Without Occult it is hidden, and the
			// prediction label moves up to y = 40.
			m_LvOccultEvents = CreateEventsList(new Point(10, 60), LIST_ROWS);
			m_LvOccultEvents.Visible = m_OccultAvailable;
			var lblOccult = new Label
			                {
			                	Text = string.Format("Occult predicts the asteroid's events from the day before the date to the day after (stars to mag {0:0}).", STAR_MAG_LIMIT),
			                	Location = new Point(10, 40),
			                	Size = new Size(680, 15),
			                	ForeColor = SystemColors.GrayText,
			                	Visible = m_OccultAvailable
			                };
			int predictionLabelTop = m_OccultAvailable ? m_LvOccultEvents.Bottom + 6 : 40;
			var lblPrediction = new Label
			                    {
			                    	Text = (m_OccultAvailable ? "Select an event Occult predicted, or paste the event's prediction (occelmnts) manually from OWC or Occult:"
			                                              : "Paste the event's prediction (occelmnts) manually from OWC or Occult:"),
			                    	Location = new Point(10, predictionLabelTop),
			                    	Size = new Size(680, 15),
			                    	ForeColor = SystemColors.GrayText
			                    };
			m_TbxPrediction = new TextBox
			                  {
			                  	Location = new Point(10, lblPrediction.Bottom + 3),
			                  	Multiline = true,
			                  	AcceptsReturn = true,
			                  	AcceptsTab = false,
			                  	WordWrap = false,
			                  	ScrollBars = ScrollBars.Both,
			                  	Font = new Font(FontFamily.GenericMonospace, 8.25f)
			                  };
			// The prediction box fills the page down to 2 px above its bottom.
			m_TbxPrediction.Size = new Size(680, listHeight - 2 - m_TbxPrediction.Top);
			m_PnlManualPage.Controls.AddRange(new Control[]
			                                  {
			                                  	m_BtnOccult, lblOccult, m_LvOccultEvents,
			                                  	lblPrediction, m_TbxPrediction
			                                  });

			// --- The buttons at the bottom ---
			int bottomY = pageTop + listHeight + 6;
			// The three status labels share one spot. ShowPage makes only the current page's label
			// visible.
			m_LblMyEventsStatus = new Label
			                      {
			                      	Location = new Point(10, bottomY + 6),
			                      	Size = new Size(430, 15),
			                      	AutoEllipsis = true,
			                      	ForeColor = SystemColors.GrayText,
			                      	Visible = false
			                      };
			m_LblStatus = new Label
			              {
			              	Location = new Point(10, bottomY + 6),
			              	Size = new Size(430, 15),
			              	AutoEllipsis = true,
			              	Visible = false
			              };
			m_LblManualStatus = new Label { Location = new Point(10, bottomY + 6), Size = new Size(430, 15), AutoEllipsis = true, Visible = false };
			m_BtnUseEvent = new Button { Text = "Use Selected Event", Location = new Point(450, bottomY), Size = new Size(130, 25), Enabled = false };
			m_BtnCancel = new Button { Text = "Cancel", Location = new Point(590, bottomY), Size = new Size(100, 25), DialogResult = DialogResult.Cancel };
			bool themed = BraladorLook.IsApplied;
			m_BtnUseEvent.FlatStyle = FlatStyle.Flat;
			m_BtnUseEvent.UseVisualStyleBackColor = false;
			m_BtnUseEvent.BackColor = themed ? BraladorLook.Steel.Band : Color.FromArgb(240, 246, 240);
			m_BtnUseEvent.FlatAppearance.BorderSize = 1;
			m_BtnUseEvent.FlatAppearance.BorderColor = USE_BORDER;
			if (themed)
			{
				m_BtnUseEvent.FlatAppearance.MouseOverBackColor = BraladorLook.Steel.Highlight;
				m_BtnUseEvent.FlatAppearance.MouseDownBackColor = BraladorLook.Steel.BandEdge;
			}
			// The client height follows the bottom of the Use button.
			ClientSize = new Size(700, m_BtnUseEvent.Bottom + 10);

			var controls = new List<Control>(m_TabButtons);
			controls.AddRange(new Control[]
			                  {
			                  	m_CbxAlwaysMyEvents, m_PnlTabsLine, m_LblChoose,
			                  	m_PnlFirstPage, m_PnlSearchPage, m_PnlManualPage,
			                  	m_LblMyEventsStatus, m_LblStatus, m_LblManualStatus,
			                  	m_BtnUseEvent, m_BtnCancel
			                  });
			Controls.AddRange(controls.ToArray());
			CancelButton = m_BtnCancel;

			var ttp = new ToolTip { AutoPopDelay = 15000 };
			ttp.SetToolTip(m_TbxAsteroid, "The asteroid's number or name, e.g. 72, (72) Feronia,\nFeronia or 1999 TS323. A name is looked up in JPL\nHorizons for the number OccultWatcher Cloud needs.");
			ttp.SetToolTip(m_DtpDate, string.Format("The date of the event. Events up to {0} days\neither side are found.", SEARCH_DAYS_EITHER_SIDE));
			ttp.SetToolTip(m_CbxTaggedOnly, "Only events tagged in OccultWatcher Cloud - an\nobserved event normally is. Untick to search all\n(searched again as soon as it is changed; done by\nitself for an event of the past two weeks).");
			ttp.SetToolTip(m_TbxPrediction, "The event's prediction (occelmnt elements) -\ntyped or pasted in, or of the Occult event selected.");
			ttp.SetToolTip(m_BtnRefreshMyEvents, "List your My Events in OccultWatcher Cloud again.");
			foreach (RadioButton rb in m_RbMyEventsDays)
				ttp.SetToolTip(rb, string.Format("Your My Events from {0} days ago to now.", rb.Tag));
			ttp.SetToolTip(m_TabButtons[FIRST_PAGE], "Your My Events in OccultWatcher Cloud - listed\n" +
			                                            "when pressed (the API key from Bralador's settings).");
			ttp.SetToolTip(m_TabButtons[SEARCH_PAGE], "OccultWatcher Cloud's events of the asteroid around\n" +
			                                          "the date - searched when pressed with them entered.");
			ttp.SetToolTip(m_TabButtons[MANUAL_PAGE], m_OccultAvailable
			                                          ? "The event's prediction (occelmnt elements): predicted\n" +
			                                            "with Occult on this computer, or pasted in from OWC or Occult."
			                                          : "The event's prediction (occelmnt elements),\npasted in from OWC or Occult.");
			ttp.SetToolTip(m_BtnUseEvent, "Use the event selected on this page - from OWC with its\n" +
			                              "prediction, or the prediction entered on the Occelmnts page.");
			ttp.SetToolTip(m_CbxAlwaysMyEvents, "Open on My Events, listed at once, whenever Identify the Event\n" +
			                                    "opens for an event not chosen yet - instead of waiting for a tab.\n" +
			                                    "Remembered.");
			ttp.SetToolTip(m_BtnCancel, "Close without choosing an event - the event\nchosen before, if any, stays.");
			ttp.SetToolTip(m_BtnOccult, "Predict the asteroid's events with Occult on this computer - the\n" +
			                            "asteroid's orbit from JPL Horizons, the stars to mag 16, from the\n" +
			                            "day before the date to the day after.");

			m_BtnSearch.Click += delegate { Search(); };
			// Changing the box searches again only on the OWC Search page. ShowResults relies on
			// this for its untagged retry.
			m_CbxTaggedOnly.CheckedChanged += delegate { if (m_Page == SEARCH_PAGE) Search(); };
			m_TbxAsteroid.KeyDown += delegate(object sender, KeyEventArgs e)
			                         {
			                         	if (e.KeyCode != Keys.Return) return;
			                         	// Suppressing the key stops the Enter key's system beep in
			                         	// a single-line TextBox.
			                         	e.SuppressKeyPress = true;
			                         	if (m_Page == SEARCH_PAGE) Search();
			                         	else if (m_Page == MANUAL_PAGE && m_OccultAvailable) GenerateOccultPredictions();
			                         };
			m_LvEvents.SelectedIndexChanged += delegate { UpdateButtons(); };
			m_LvEvents.DoubleClick += delegate { UseSearchEvent(); };
			m_LvMyEvents.SelectedIndexChanged += delegate { UpdateButtons(); };
			m_LvMyEvents.DoubleClick += delegate { UseMyEvent(); };
			// Selecting an Occult row fills the prediction box with that event's elements.
			m_LvOccultEvents.SelectedIndexChanged += delegate { ShowOccultEventPrediction(); };
			m_LvOccultEvents.DoubleClick += delegate { UsePrediction(); };
			m_TbxPrediction.TextChanged += delegate { UpdateButtons(); };
			m_BtnUseEvent.Click += delegate
			                       {
			                       	if (m_Page == FIRST_PAGE) UseMyEvent();
			                       	else if (m_Page == SEARCH_PAGE) UseSearchEvent();
			                       	else if (m_Page == MANUAL_PAGE) UsePrediction();
			                       };
			m_BtnOccult.Click += delegate { GenerateOccultPredictions(); };

			// Runs last. m_Page is still NO_PAGE, so setting the inputs starts no request.
			Prefill();
		}

		private void ShowPage(int page)
		{
			// Picking the current tab again does nothing, so it neither reloads nor searches
			// again.
			if (page == m_Page) return;
			m_Page = page;
			for (int i = 0; i < m_TabButtons.Length; i++)
				m_TabButtons[i].Checked = i == page;

			// The asteroid and the event's date, shared with the Occult predictions (and picked up there)
			Panel inputsPanel = page == MANUAL_PAGE ? m_PnlManualPage : m_PnlSearchPage;
			if (m_TbxAsteroid.Parent != inputsPanel)
				inputsPanel.Controls.AddRange(new Control[] { m_LblAsteroid, m_TbxAsteroid, m_LblDate, m_DtpDate });

			// The choice page hands off to a tab the moment one is picked
			m_LblChoose.Visible = page == NO_PAGE;
			m_CbxAlwaysMyEvents.Visible = page == FIRST_PAGE;
			m_PnlFirstPage.Visible = page == FIRST_PAGE;
			m_PnlSearchPage.Visible = page == SEARCH_PAGE;
			m_PnlManualPage.Visible = page == MANUAL_PAGE;
			m_LblMyEventsStatus.Visible = page == FIRST_PAGE;
			m_LblStatus.Visible = page == SEARCH_PAGE;
			m_LblManualStatus.Visible = page == MANUAL_PAGE;
			UpdateButtons();

			if (page == FIRST_PAGE)
			{
				// Listed when first picked
				if (!m_MyEventsRequested)
					LoadMyEvents();
			}
			else if (page == SEARCH_PAGE)
			{
				// Arriving on the tab searches by itself only when the inputs differ from the last
				// search and both are entered. Otherwise an empty list puts the cursor in the
				// asteroid box.
				if (SearchKey != m_LastSearch && m_DtpDate.Checked && m_TbxAsteroid.Text.Trim().Length > 0)
				{
					Search();
				}
				else if (m_Events.Length == 0)
				{
					m_TbxAsteroid.Focus();
				}
			}
			else if (page == MANUAL_PAGE && m_TbxPrediction.Text.Length == 0 && m_OccultEvents.Length == 0)
			{
				m_TbxPrediction.Focus();
			}
			// The page's list gets the focus only if it is visible and has a selection.
			FocusSelection(page == MANUAL_PAGE ? m_LvOccultEvents : page == SEARCH_PAGE ? m_LvEvents : page == FIRST_PAGE ? m_LvMyEvents : null);
		}

		/// <summary>What a search was asked for - the same key again is a repeat visit, not a new search.</summary>
		private string SearchKey
		{
			get
			{
				// The asteroid text, date, date-checked flag and tagged-only flag joined by '|'.
				// Changing any of them, even the date while it is unchecked, counts as a new
				// search.
				return string.Format("{0}|{1:yyyy-MM-dd}|{2}|{3}",
					m_TbxAsteroid.Text.Trim(), m_DtpDate.Value, m_DtpDate.Checked, m_CbxTaggedOnly.Checked);
			}
		}

		// --------------------------------------------------------------- My Events ---

		private void LoadMyEvents()
		{
			// Set even when the key is missing, so the tab does not try again by itself. Unlike
			// EnsureApiKey, no settings are opened here.
			m_MyEventsRequested = true;
			string apiKey = ApiKey;
			if (apiKey.Length == 0)
			{
				m_LblMyEventsStatus.Text = "An OccultWatcher Cloud API key is needed to list your My Events - set it in Bralador's Settings > Analysis and Reporting.";
				UpdateButtons();
				return;
			}

			// Uses its own counter, so a reload or a change of days makes an earlier My Events
			// load stale.
			int requestNumber = ++m_MyEventsRequest;
			int daysBack = MyEventsDaysBack;
			m_LblMyEventsStatus.Text = "Getting your My Events from OccultWatcher Cloud...";
			m_LoadingMyEvents = true;
			UpdateWaitCursor();

			ThreadPool.QueueUserWorkItem(delegate
			{
				OwcEvent[] events = null;
				string error = null;
				try
				{
					// The name lookup comes first so that its number is stored before the list is
					// matched to the light curve.
					LookUpTheAsteroidNumber(requestNumber);
					events = OccultWatcherCloud.FindMyEvents(daysBack, apiKey);
				}
				catch (WebException ex)
				{
					HttpStatusCode? status = StatusOf(ex);
					// A rejected key is only reported here; the settings are not opened.
					error = status == HttpStatusCode.Unauthorized
					        ? "OccultWatcher Cloud rejected the API key - check it in Bralador's Settings > Analysis and Reporting."
					        : DescribeWebError(ex, "OccultWatcher Cloud");
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				OnUiThread(delegate { ShowMyEvents(requestNumber, daysBack, events, error); });
			});
		}

		private void ShowMyEvents(int requestNumber, int daysBack, OwcEvent[] events, string error)
		{
			if (requestNumber != m_MyEventsRequest) return; // a newer request was made since
			m_LoadingMyEvents = false;
			UpdateWaitCursor();

			if (error != null)
			{
				m_LblMyEventsStatus.Text = "Your My Events couldn't be listed: " + error;
				UpdateButtons();
				return;
			}

			// Only events already past (UTC now) are kept, listed newest first. m_MyEvents keeps
			// the same order as the list rows.
			m_MyEvents = OccultWatcherCloud.NewestFirst(OccultWatcherCloud.PastOnly(events ?? new OwcEvent[0], DateTime.UtcNow));
			FillEventsList(m_LvMyEvents, m_MyEvents);
			// Only the status text uses this start date: today (UTC) minus the days chosen.
			DateTime since = DateTime.UtcNow.Date.AddDays(-daysBack);
			if (m_MyEvents.Length == 0)
			{
				m_LblMyEventsStatus.Text = string.Format("No My Events from {0:yyyy-MM-dd} to now - 'OWC Search' to search for the event.", since);
			}
			else
			{
				m_LblMyEventsStatus.Text = string.Format(m_MyEvents.Length == 1
				                                         	? "1 My Event from {0:yyyy-MM-dd} to now."
				                                         	: "{1} My Events from {0:yyyy-MM-dd} to now.", since, m_MyEvents.Length);
				// The light curve's event is selected when it is found
				int theLightCurvesEvent = FindTheLightCurvesEvent(m_MyEvents);
				if (theLightCurvesEvent >= 0)
					SelectRow(m_LvMyEvents, theLightCurvesEvent);
			}
			UpdateButtons();
		}

		/// <summary>The light curve's asteroid number - from the file, or the number found for its name.</summary>
		private int? LightCurveAsteroidNumber
		{
			get
			{
				int number;
				// A number parsed from the identity comes first; otherwise the number found for
				// its name is used, or null.
				if (int.TryParse(m_Identity.BestAsteroidNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
					return number;
				return m_AsteroidNumberFound;
			}
		}

		private LightCurveEventFinder TheLightCurve
		{
			get
			{
				// Built again on each read, so a number found later is used. Day is the identity's
				// date, or else the light curve time's date when its year is above 1, the year of
				// a default DateTime.
				return new LightCurveEventFinder
				       {
				       	AsteroidNumber = LightCurveAsteroidNumber,
				       	AsteroidName = m_Identity.BestAsteroidName,
				       	StarName = m_Identity.BestStarName,
				       	Day = m_Identity.EventDate ?? (LightCurveTimeUtc.HasValue && LightCurveTimeUtc.Value.Year > 1 ? LightCurveTimeUtc.Value.Date : (DateTime?)null),
				       	TimeUtc = LightCurveTimeUtc
				       };
			}
		}

		/// <summary>A name found in the light curve's file, its name or its folder is looked up in JPL Horizons once.</summary>
		private void LookUpTheAsteroidNumber(int requestNumber)
		{
			// Runs on the My Events worker thread. It does nothing once a lookup was done or when
			// a number is already known.
			if (m_AsteroidNumberLookedUp || LightCurveAsteroidNumber != null) return;
			string name = m_Identity.BestAsteroidName;
			// With no name there is nothing to look up, so it is marked as done.
			if (name.Length == 0)
			{
				m_AsteroidNumberLookedUp = true;
				return;
			}

			OnUiThread(delegate
			           {
			           	if (requestNumber == m_MyEventsRequest)
			           		m_LblMyEventsStatus.Text = string.Format("Looking up the number of {0} in JPL Horizons...", name);
			           });
			int? found = null;
			// Any lookup failure is swallowed and leaves found null, so the My Events list still
			// loads.
			try { string error; found = AsteroidNumberOf(name, out error); } catch (Exception) { }
			// Posted before the worker posts ShowMyEvents, so the number is in place when the list
			// is matched to the light curve.
			OnUiThread(delegate
			           {
			           	m_AsteroidNumberLookedUp = true;
			           	if (found != null)
			           	{
			           		m_AsteroidNumberFound = found;
			           		ShowAsteroidNumber(name, false, found.Value);
			           	}
			           	if (requestNumber == m_MyEventsRequest)
			           		m_LblMyEventsStatus.Text = "Getting your My Events from OccultWatcher Cloud...";
			           });
		}

		private OwcEvent MyEventSelected { get { return SelectedOf(m_LvMyEvents, m_MyEvents); } }
		private OwcEvent ListSelectedEvent { get { return SelectedOf(m_LvEvents, m_Events); } }
		private OwcEvent OccultEventSelected { get { return SelectedOf(m_LvOccultEvents, m_OccultEvents); } }

		private static OwcEvent SelectedOf(ListView list, OwcEvent[] events)
		{
			// Null unless exactly one row is selected and its index falls inside the array, which
			// keeps a list and its array in step.
			return list != null && list.SelectedIndices.Count == 1 && list.SelectedIndices[0] < events.Length
			       ? events[list.SelectedIndices[0]]
			       : null;
		}

		private static void SelectRow(ListView list, int row)
		{
			// Selecting and focusing the item, then scrolling it into view, leaves the chosen row
			// visible and active for the keyboard.
			list.Items[row].Selected = true;
			list.Items[row].Focused = true;
			list.EnsureVisible(row);
			FocusSelection(list);
		}

		/// <summary>Gives the focus to a visible list that has a selection.</summary>
		private static void FocusSelection(ListView list)
		{
			if (list != null && list.Visible && list.SelectedIndices.Count > 0) list.Focus();
		}

		private void UseMyEvent()
		{
			OwcEvent ev = MyEventSelected;
			if (ev != null) GetPredictionAndUse(ev, m_LblMyEventsStatus);
		}

		private void UseSearchEvent()
		{
			OwcEvent ev = ListSelectedEvent;
			if (ev != null) GetPredictionAndUse(ev, m_LblStatus);
		}

		private static ListView CreateEventsList(Point location, int rows)
		{
			// Columns are fixed; their widths add up to 676 px within the list's 680 px.
			var listView = new ListView
			               {
			               	Location = location,
			               	Width = 680,
			               	View = View.Details,
			               	FullRowSelect = true,
			               	MultiSelect = false,
			               	HideSelection = false,
			               	GridLines = true,
			               	ShowItemToolTips = true,
			               	Columns =
			               	{
			               		{ "Closest Approach, UT", 130 },
			               		{ "Asteroid", 150 },
			               		{ "Star", 130 },
			               		{ "Star Mag", 58, HorizontalAlignment.Right },
			               		{ "Drop", 45, HorizontalAlignment.Right },
			               		{ "Max Dur", 58, HorizontalAlignment.Right },
			               		{ "Tags", 105 }
			               	}
			               };
			listView.Height = ListHeightForRows(listView, rows);
			return listView;
		}

		private static void FillEventsList(ListView list, IEnumerable<OwcEvent> events)
		{
			// BeginUpdate and EndUpdate keep the list from redrawing for each row added.
			list.BeginUpdate();
			list.Items.Clear();
			foreach (OwcEvent ev in events)
			{
				var item = new ListViewItem(ev.Time ?? string.Empty);
				item.SubItems.Add(ev.Asteroid ?? string.Empty);
				item.SubItems.Add(ev.Star ?? string.Empty);
				item.SubItems.Add(FormatNumber(ev.StarMag, "0.00"));
				item.SubItems.Add(FormatNumber(ev.MagDrop, "0.00"));
				item.SubItems.Add(FormatNumber(ev.MaxDuration, "0.00"));
				item.SubItems.Add(ev.TagNames);
				string stations = ev.MyStationNames;
				// The tooltip shows the event's Id, and your stations when there are any.
				item.ToolTipText = stations.Length > 0 ? ev.Id + "\r\nYour stations: " + stations : ev.Id;
				list.Items.Add(item);
			}
			list.EndUpdate();
		}

		private static int ListHeightForRows(ListView listView, int rows)
		{
			// Header height plus rows: the font's height + 10, then font + 4 per row, plus 4. For
			// a font 13 px high and 5 rows: 13 + 10 + 85 + 4 = 112.
			int rowHeight = listView.Font.Height + 4;
			return listView.Font.Height + 10 + rows*rowHeight + 4;
		}

		private void Prefill()
		{
			// The asteroid's number when known, else its name
			string number = m_Identity.BestAsteroidNumber;
			// The number is used when the identity has one, otherwise the name.
			m_TbxAsteroid.Text = number.Length > 0 ? number : m_Identity.BestAsteroidName;
			if (m_Identity.EventDate.HasValue)
			{
				m_DtpDate.Value = m_Identity.EventDate.Value;
				m_DtpDate.Checked = true;
			}
			else
			{
				// Without a date the picker stays unticked, so searches and Occult runs wait until
				// one is entered.
				m_DtpDate.Checked = false;
			}

			// The hint says where the prefilled values came from, or asks for what is missing.
			string name = OccultationObjectNames.FormatEvent(m_Identity.BestAsteroidNumber, m_Identity.BestAsteroidName, m_Identity.BestStarName);
			if (name.Length > 0)
				m_LblHint.Text = string.Format("From the {0}: {1}", DescribeSource(m_Identity.AsteroidSource), name);
			else if (m_Identity.EventDate.HasValue)
				m_LblHint.Text = string.Format("The date is from the {0}; enter the asteroid.", DescribeSource(m_Identity.DateSource));
			else
				m_LblHint.Text = "Nothing about the event is known from the light curve file - enter the asteroid and the date.";
		}

		private static string DescribeSource(EventIdentitySource source)
		{
			switch (source)
			{
				case EventIdentitySource.LightCurveFile: return "light curve file";
				case EventIdentitySource.LightCurveName: return "light curve file's name";
				case EventIdentitySource.LightCurveFolder: return "light curve file's folder";
				case EventIdentitySource.VideoFile: return "video file's path";
				default: return "light curve";
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// The lists get their handles from the start
			foreach (ListView list in new[] { m_LvMyEvents, m_LvEvents, m_LvOccultEvents }) { var ignored = list.Handle; }
			// Back from a chosen Occult event: the Occult event's back in its list, its prediction's elements put back with it
			if (m_RestoreOccultEvent != null && m_OccultEvents.Length == 0)
			{
				m_OccultEvents = new[] { m_RestoreOccultEvent };
				FillEventsList(m_LvOccultEvents, m_OccultEvents);
				SelectRow(m_LvOccultEvents, 0);
				m_LblManualStatus.Text = string.Format("The event chosen before: {0} occults {1}, predicted with Occult.", m_RestoreOccultEvent.Asteroid, m_RestoreOccultEvent.Star);
			}
			// Cleared so it is used only once.
			m_RestoreOccultEvent = null;
			// Set before ShowPage so that, from now on, radio button changes reload My Events.
			m_Shown = true;
			ShowPage(m_StartPage);
		}
	}
}
