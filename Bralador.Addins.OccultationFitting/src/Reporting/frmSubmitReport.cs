/*
 * Runs a four-page wizard (Event, Observer and equipment, Conditions and comments, Submission)
 * that sends a light curve's occultation result to a regional reporting service. Only Australasia
 * (through OccRepClient) and North America (through an IotaHubSession, when the host sets one) are
 * sent directly; other choices show a notice page. GoNext gates each page move with confirmations
 * and saves the observer and equipment details. CheckSubmissionStatus and the sending run on
 * thread-pool threads and come back through BeginInvoke; a sequence number discards stale answers.
 * m_Checking and m_Sending grey the buttons and block closing, and every confirmed message is
 * collected in m_Acknowledged and reported with the conditions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Timer = System.Windows.Forms.Timer;

namespace Bralador.Addins.OccultationFitting.Reporting
{
	/// <summary>
	/// The host sets the delegate, client and session properties before showing the form. It closes
	/// with OK once a report is sent, and then SubmitResult, SubmittedRegion, SubmittedObservation,
	/// SubmittedStation and Configuration describe what was sent. It closes with Retry and
	/// RefitRequested set when the user picks an event that needs refitting, and with Cancel when
	/// the user leaves.
	/// </summary>
	public class frmSubmitReport : Form
	{
		/// <summary>
		/// Sentinel last item of the configuration combo box, compared by reference throughout.
		/// CurrentChoice maps it to a null configuration, and SaveDetailsAndConfiguration or
		/// btnSave_Click turn it into a real, named configuration through AddNewConfiguration
		/// before anything is stored.
		/// </summary>
		private static readonly OwEquipmentConfiguration NEW_SET = new OwEquipmentConfiguration() { Name = "< New Configuration >" };
		/// <summary>
		/// The index of the one method the details page offers, written into every configuration by
		/// CopyControlsTo whatever cbxMethod shows; it is -1 if the text is not in
		/// OwReportingConfig.METHODS.
		/// </summary>
		private static readonly int METHOD_VIDEO = Array.IndexOf(OwReportingConfig.METHODS, "Video with frame analysis");
		/// <summary>
		/// Stored region codes, indexed by the region combo box's item index; RegionItem and
		/// RegionCode convert between the two. REGION_SITES and REGION_LINKS use the same index, so
		/// all three arrays must stay in the order of cbxRegion's items.
		/// </summary>
		private static readonly int[] REGION_CODES = new int[] { 5, 0, 2 };
		/// <summary>
		/// A combo box item index, not a stored region code; IsAustralasia compares
		/// cbxRegion.SelectedIndex with it.
		/// </summary>
		private const int REGION_AUSTRALASIA = 0;
		private static readonly string[] REGION_SITES = new string[] { "Trans Tasman Occultation Alliance", "SODIS", "IOTA Hub" };
		private static readonly string[] REGION_LINKS = new string[] { "https://www.occultations.org.nz/", "https://sodis.iota-es.de/", "https://iota-hub.com/" };
		/// <summary>
		/// Also a combo box index; IsIotaHub needs this item and a host-supplied IotaHub session.
		/// </summary>
		private const int REGION_NORTH_AMERICA = 2;

		/// <summary>
		/// The clouds combo box's items. ApplyPreviousReport looks up the text
		/// TotaReportJson.TransparencyItem returns with Array.IndexOf, so these strings must match
		/// it exactly; an unmatched text gives -1 and leaves nothing selected.
		/// </summary>
		private static readonly string[] CLOUDS = new string[] { "Clear", "Fog", "Thin cloud < 2", "Thick cloud > 2", "Broken cloud", "Star faint", "Averted vision" };
		/// <summary>
		/// Stability items, matched by text against TotaReportJson.StabilityItem in the same way as
		/// CLOUDS.
		/// </summary>
		private static readonly string[] STABILITY = new string[] { "Steady", "Slight flickering", "Strong flickering" };

		/// <summary>
		/// Status colours used by ShowStatus and UpdateOwcReportRow: green where a report can go
		/// ahead, orange while in review, red for a processed observation or a Miss.
		/// </summary>
		private static readonly Color STATUS_GREEN = Color.FromArgb(0x00, 0x80, 0x00);
		private static readonly Color STATUS_ORANGE = Color.FromArgb(0xE6, 0x76, 0x00);
		private static readonly Color STATUS_RED = Color.FromArgb(0xC0, 0x00, 0x00);

		/// <summary>
		/// The report palette, internal so other forms can share it; the banner, OK button, bold
		/// captions and Spinner all use it.
		/// </summary>
		internal static readonly Color REPORT_RED = Color.FromArgb(0x7A, 0x1F, 0x24);
		internal static readonly Color REPORT_RED_DEEP = Color.FromArgb(0x5A, 0x12, 0x16);
		internal static readonly Color REPORT_RED_LIGHT = Color.FromArgb(0x96, 0x2E, 0x34);

		/// <summary>
		/// Height of the red banner; also used as the top offset of the region notice and of the
		/// first comment caption on the conditions page.
		/// </summary>
		private const int HEADER_HEIGHT = 40;
		/// <summary>
		/// Saved reporting settings read in the constructor; SaveDetails writes them back when the
		/// details page is passed, the region changes, or a configuration is saved, renamed or
		/// deleted.
		/// </summary>
		private readonly OwReportingDetails m_Details;

		/// <summary>
		/// Builds the observation identity for a choice, used only by the status checks; a null
		/// delegate disables them, and a null result or exception shows the status as not known.
		/// </summary>
		internal Func<ReportChoice, OccRepObservation> ObservationFor { get; set; }
		/// <summary>
		/// Builds the report's files for a choice on the UI thread; an exception or null result
		/// ends the sending before anything is uploaded.
		/// </summary>
		internal Func<ReportChoice, PreparedReport> Prepare { get; set; }
		internal OccRepClient Client { get; set; }
		internal IotaHubSession IotaHub { get; set; }
		/// <summary>
		/// Asked after a successful send; true makes KeepSubmittedFiles save the sent files beside
		/// the light curve.
		/// </summary>
		internal Func<bool> SaveSubmittedFiles { get; set; }

		/// <summary>The region the report was sent to - set once it has been</summary>
		internal string SubmittedRegion { get; private set; }

		/// <summary>Looks up the user's stations announced on the event in OccultWatcher Cloud</summary>
		internal Func<string, OwcMyStation[]> LookUpMyStations { get; set; }

		/// <summary>The result of the submission - set when the report has been sent</summary>
		internal OccRepSubmitResult SubmitResult { get; private set; }

		/// <summary>The observation as sent - set when the report has been sent</summary>
		internal OccRepObservation SubmittedObservation { get; private set; }

		/// <summary>The station the report was sent under - set when the report has been sent</summary>
		internal OwcMyStation SubmittedStation { get; private set; }

		public OwReportingDetails Details
		{
			get { return m_Details; }
		}

		/// <summary>
		/// Set only after a successful send, to the configuration the report went with.
		/// </summary>
		public OwEquipmentConfiguration Configuration { get; private set; }

		public int[] SelectedEventNumbers
		{
			// Empty for a Negative, because SelectedEvents returns no events then.
			get { return SelectedEvents().Select(x => x.Number).ToArray(); }
		}

		public bool IsNegative
		{
			// False before the tabs are built, so anything run during construction reads the
			// result as Positive.
			get { return m_TabsResult != null && m_TabsResult.SelectedTab == m_TabNegative; }
		}

		public string Clouds
		{
			// Null while nothing is selected; ValidateConditions refuses to send in that case.
			get { return m_CbxClouds.SelectedItem as string; }
		}

		public string Stability
		{
			get { return m_CbxStability.SelectedItem as string; }
		}

		public string ArchivedComments
		{
			// TextOf returns empty while the box only shows its grey hint, so hint text is never
			// reported.
			get { return TextOf(m_TbxArchivedComments); }
		}

		public string ReviewerComments
		{
			get { return TextOf(m_TbxReviewerComments); }
		}

		internal ReportConditions Conditions
		{
			// Each read builds a new snapshot; ToArray copies the acknowledgements, so later
			// confirmations don't change an earlier snapshot.
			get
			{
				return new ReportConditions
				{
					Clouds = Clouds,
					Stability = Stability,
					ArchivedComments = ArchivedComments,
					ReviewerComments = ReviewerComments,
					AcknowledgedMessages = m_Acknowledged.ToArray(),
					TimingCorrections = m_TimingCorrections
				};
			}
		}

		/// <summary>
		/// Tooltip texts of the timing corrections button; ShowTimingCorrections picks the second,
		/// and bolds the button, once any correction is set.
		/// </summary>
		private const string TIMING_CORRECTIONS_NONE = "Additional Timing Corrections...";
		private const string TIMING_CORRECTIONS_SET = "Additional Timing Corrections ✓";
		/// <summary>
		/// Null when no correction applies. ApplyPreviousReport may take it from the earlier
		/// report, and the constructor then strips any extra error from it through
		/// WithoutExtraError.
		/// </summary>
		private TotaReportTimingCorrections m_TimingCorrections;
		private Button m_BtnTimingCorrections;

		/// <summary>
		/// Applies the timing corrections to a UTC time for the confirmation checks; unchanged when
		/// there are none.
		/// </summary>
		private DateTime Corrected(DateTime time)
		{
			return m_TimingCorrections == null ? time : m_TimingCorrections.Apply(time);
		}

		/// <summary>
		/// Opens the corrections dialog, then drops acknowledgements that no longer fit so their
		/// question is asked again if the situation returns. The no-delay message is dropped once a
		/// delay is present; the zero-delay message is dropped when corrections were removed or
		/// their delay is not 0.
		/// </summary>
		private void EditTimingCorrections()
		{
			using (frmTimingCorrections frm = new frmTimingCorrections(m_TimingCorrections, m_Timing))
			{
				DialogResult res = frm.ShowDialog(this);
				// Recorded before the result is checked, because the user may have confirmed a
				// message in the dialog and still cancelled it.
				if (frm.AcknowledgedMessage != null)
					Acknowledge(frm.AcknowledgedMessage);
				if (res != DialogResult.OK)
					return;

				// Only OK replaces the corrections; a cancelled dialog keeps the earlier ones.
				m_TimingCorrections = frm.Corrections;
			}
			if (!AcquisitionDelayStillMissing)
				m_Acknowledged.Remove(NO_ACQUISITION_DELAY_MESSAGE);
			if (m_TimingCorrections == null || m_TimingCorrections.AcquisitionDelayMs != 0)
				m_Acknowledged.Remove(ZERO_ACQUISITION_DELAY_MESSAGE);
			ShowTimingCorrections();
		}

		/// <summary>
		/// The exact text is the key looked up in m_Acknowledged by EnsureAcquisitionDelay, so any
		/// change to it also changes which earlier acknowledgements, including those passed in
		/// through AcknowledgedBefore, still count.
		/// </summary>
		internal const string NO_ACQUISITION_DELAY_MESSAGE =
			"The light curve's times were taken from the recording PC's Windows clock, and no Acquisition Delay " +
			"was entered when it was measured or here - the reported times have no Acquisition Delay applied and will " +
			"be late by the camera's acquisition delay.\r\n\r\nAre you sure you want to report the times without an " +
			"Acquisition Delay?";

		/// <summary>
		/// Also a key in m_Acknowledged; Confirm adds it when the user says Yes to a 0 ms delay.
		/// </summary>
		internal const string ZERO_ACQUISITION_DELAY_MESSAGE =
			"The Acquisition Delay entered in Additional Timing Corrections is 0 ms. The light curve's times were " +
			"taken from the recording PC's Windows clock, and cameras timestamped this way always have a delay - " +
			"with 0 the reported times will be late by the camera's acquisition delay.\r\n\r\nAre you sure the " +
			"Acquisition Delay is 0 ms?";

		/// <summary>
		/// The light curve's timing details; null when none were given, which turns every
		/// acquisition delay and jitter check off.
		/// </summary>
		private readonly LightCurveProcessing m_Timing;

		/// <summary>
		/// True only when there is timing, its times came from the Windows clock, and no
		/// acquisition delay was measured; a null timing gives false.
		/// </summary>
		internal static bool AcquisitionDelayMissing(LightCurveProcessing timing)
		{
			return timing != null && timing.WindowsClockTimes && !timing.AcquisitionDelayMs.HasValue;
		}

		/// <summary>No Acquisition Delay in the light curve's timing, nor in the timing corrections</summary>
		private bool AcquisitionDelayStillMissing
		{
			// Also needs the timing corrections to carry no acquisition delay, so entering a delay
			// in Additional Timing Corrections ends the question.
			get { return AcquisitionDelayMissing(m_Timing) && (m_TimingCorrections == null || !m_TimingCorrections.AcquisitionDelayMs.HasValue); }
		}

		/// <summary>
		/// Returns true at once when the light curve needed no delay. Otherwise, if still missing
		/// and not yet acknowledged, opens the corrections dialog once. If a delay is still missing
		/// after that, going on depends on the user having acknowledged the no-delay message. If a
		/// delay is now set, any non-zero value passes and 0 ms asks for confirmation. Example:
		/// Windows-clock times, no delay, user enters 0 in the dialog: the zero-delay question
		/// follows.
		/// </summary>
		private bool EnsureAcquisitionDelay()
		{
			if (!AcquisitionDelayMissing(m_Timing))
				return true;
			if (AcquisitionDelayStillMissing && !m_Acknowledged.Contains(NO_ACQUISITION_DELAY_MESSAGE))
				EditTimingCorrections();
			if (AcquisitionDelayStillMissing)
				return m_Acknowledged.Contains(NO_ACQUISITION_DELAY_MESSAGE);
			// m_TimingCorrections can't be null here: the delay was missing from the timing but is
			// no longer still missing, so the corrections carry one.
			return m_TimingCorrections.AcquisitionDelayMs.Value != 0 || Confirm(ZERO_ACQUISITION_DELAY_MESSAGE);
		}

		/// <summary>The +/- 3 sigma timing uncertainty</summary>
		internal const double JITTER_SIGMAS = 3;

		/// <summary>
		/// Three times the measured timestamp jitter, and only for Windows-clock times with a known
		/// jitter; for example a 4 ms jitter gives 12 ms. Any other case gives null.
		/// </summary>
		internal static double? JitterMs(LightCurveProcessing timing)
		{
			return timing == null || !timing.WindowsClockTimes || !timing.TimestampJitterMs.HasValue ? (double?)null : JITTER_SIGMAS * timing.TimestampJitterMs.Value;
		}

		/// <summary>
		/// Clears the extra error and its reason on the object passed in, then returns it only when
		/// some other correction is left, else null.
		/// </summary>
		private static TotaReportTimingCorrections WithoutExtraError(TotaReportTimingCorrections corrections)
		{
			if (corrections == null)
				return null;
			corrections.ExtraErrorMs = null;
			corrections.ExtraErrorReason = null;
			return corrections.Any ? corrections : null;
		}

		/// <summary>
		/// Refreshes the corrections button and rewrites the D and R cells of single-event rows and
		/// star rows through ReportedTimes.Shown. A double star's own row has Stars set and keeps
		/// its blank cells. Rows with fewer than three cells are skipped. The events hint is
		/// refreshed last.
		/// </summary>
		private void ShowTimingCorrections()
		{
			if (m_BtnTimingCorrections != null)
			{
				bool set = m_TimingCorrections != null && m_TimingCorrections.Any;
				m_ToolTip.SetToolTip(m_BtnTimingCorrections, set ? TIMING_CORRECTIONS_SET : TIMING_CORRECTIONS_NONE);
				m_BtnTimingCorrections.Font = new Font(Font, set ? FontStyle.Bold : FontStyle.Regular);
			}
			if (m_LvEvents != null)
			{
				foreach (ListViewItem item in m_LvEvents.Items)
				{
					ReportedEvent ev = item.Tag as ReportedEvent;
					ReportedStar star = item.Tag as ReportedStar;
					if (ev != null && ev.Stars == null && item.SubItems.Count > 2)
					{
						item.SubItems[1].Text = ReportedTimes.Shown(ev.DTime ?? "-", ev.DTimeUtc, ev.DErrorSeconds, m_TimingCorrections);
						item.SubItems[2].Text = ReportedTimes.Shown(ev.RTime ?? "-", ev.RTimeUtc, ev.RErrorSeconds, m_TimingCorrections);
					}
					else if (star != null && item.SubItems.Count > 2)
					{
						item.SubItems[1].Text = ReportedTimes.Shown(star.DTime ?? "-", star.DTimeUtc, star.DErrorSeconds, m_TimingCorrections);
						item.SubItems[2].Text = ReportedTimes.Shown(star.RTime ?? "-", star.RTimeUtc, star.RErrorSeconds, m_TimingCorrections);
					}
				}
			}
			UpdateEventsHint();
		}

		/// <summary>The events' D times as they were reported, with the report's own corrections</summary>
		private List<DateTime?> DTimesAsReportedBy(TotaReport report)
		{
			// The earlier report's own corrections, so the times match those it stored; with no
			// report, or none set, the raw times are used.
			TotaReportTimingCorrections earlier = report == null ? null : report.TimingCorrections;
			// One entry per m_Events item in order; an event with no D time stays null.
			return m_Events.Select(x => (x.DTimeUtc.HasValue && earlier != null ? (DateTime?)earlier.Apply(x.DTimeUtc.Value) : x.DTimeUtc)).ToList();
		}

		public string[] AttachedFiles
		{
			// Zero or one path: only one extra file can be attached.
			get { return m_AttachedFile == null ? new string[0] : new[] { m_AttachedFile }; }
		}

		/// <summary>
		/// Set when ChangeEvent reports that the new event needs a refit; the form then closes with
		/// DialogResult.Retry.
		/// </summary>
		public bool RefitRequested { get; private set; }

		/// <summary>
		/// Lets the user pick another event; a null result means nothing changed.
		/// </summary>
		internal Func<IWin32Window, ReportedOccultationChange> ChangeEvent { get; set; }

		/// <summary>
		/// Seeds the acknowledgements from an earlier session; null is treated as empty and
		/// duplicates are skipped by Acknowledge.
		/// </summary>
		internal IEnumerable<string> AcknowledgedBefore
		{
			set
			{
				foreach (string message in value ?? new string[0])
					Acknowledge(message);
			}
		}
		/// <summary>Sends the result to OccultWatcher Cloud - returns null on success, else the reason</summary>
		internal Func<OwcObservationReport, string> ReportToOwc { get; set; }

		/// <summary>
		/// Runs from PAGE_EVENTS to PAGE_SUBMISSION. Previous never goes below the first page,
		/// GoNext never past the conditions page, and only StartSending moves to the submission
		/// page.
		/// </summary>
		private int m_Page = PAGE_EVENTS;
		private const int PAGE_EVENTS = 1;
		private const int PAGE_DETAILS = 2;
		private const int PAGE_CONDITIONS = 3;
		private const int PAGE_SUBMISSION = 4;
		/// <summary>
		/// Volatile because worker threads read it in the progress callbacks and in the IOTA Hub
		/// client's cancel check while the UI thread sets it.
		/// </summary>
		private volatile bool m_CancelRequested;
		/// <summary>
		/// Messages the user confirmed or was shown, in order and without duplicates; Conditions
		/// reports them for the reviewer.
		/// </summary>
		private readonly List<string> m_Acknowledged = new List<string>();
		/// <summary>
		/// Never null after the constructor. Its index order is the one
		/// TotaReportJson.ReportedEventTicks answers in, even though star rows are interleaved in
		/// the list.
		/// </summary>
		private readonly IList<ReportedEvent> m_Events;
		private Panel m_PnlEvents;
		private LinkLabel m_LblEventTitle;
		private Label m_LblEventDetails;
		private Button m_BtnChangeEvent;
		private ListView m_LvEvents;
		private Label m_LblEventsHint;
		private TabControl m_TabsResult;
		private TabPage m_TabPositive;
		private TabPage m_TabNegative;
		private ListView m_LvNegative;
		/// <summary>
		/// Replaced by ShowOccultation; the station lookup compares this reference to drop results
		/// for an event that has since changed.
		/// </summary>
		private ReportedOccultation m_Occultation;
		/// <summary>
		/// The earlier report of this observation, or null; it prefills the pages and lets
		/// ConfirmTheAmendment compare the two reports.
		/// </summary>
		private readonly TotaReport m_PreviousReport;
		private Label m_LblStatusCaption;
		private Spinner m_Spinner;
		private Label m_LblStatus;
		private Label m_LblStatusCount;
		private Label m_LblOwcCaption;
		private Label m_LblOwcStatus;
		private CheckBox m_ChkOwcSubmit;
		/// <summary>
		/// True while the OWC tick box is offered; CurrentChoice reads the tick only then.
		/// </summary>
		private bool m_OwcSubmitOffered;
		/// <summary>
		/// Station number, OWC result code and Positive/Negative the tick box was last reset for;
		/// while they stay the same the user's own tick is kept.
		/// </summary>
		private string m_OwcRowKey;
		/// <summary>
		/// True while a station lookup runs; the OWC row says "checking..." meanwhile.
		/// </summary>
		private bool m_OwcLookingUp;
		/// <summary>
		/// The user's stations announced on the event, keeping only those with a non-blank name.
		/// </summary>
		private OwcMyStation[] m_MyStations = new OwcMyStation[0];
		/// <summary>
		/// Keys of station and site coordinates already asked about, so AskStationCoordinates asks
		/// once per combination.
		/// </summary>
		private readonly HashSet<string> m_CoordinatesAsked = new HashSet<string>();

		private Label m_LblRegionNotice;
		private TextBox m_TbxRegionLocked;
		private ProgressBar m_ProgressBar;
		private Label m_LblProgress;
		private Label m_LblResult;
		/// <summary>
		/// Delays the status check until typing in the station box pauses for 700 ms.
		/// </summary>
		private Timer m_StationTimer;
		/// <summary>
		/// Busy flags: while either is set UpdateButtons greys Next and Previous, and OK as well.
		/// </summary>
		private bool m_Checking;
		private bool m_Sending;
		/// <summary>
		/// Incremented for every status check started; an answer whose number is no longer current
		/// is ignored.
		/// </summary>
		private int m_CheckSequence;
		/// <summary>
		/// Identity of the observation last checked; a check for the same identity is skipped
		/// unless forced. Null forces the next check.
		/// </summary>
		private string m_CheckedKey;
		/// <summary>
		/// Set by ShowStatus when the user's own report is already Submitted or Amended; OK then
		/// reads Amend Report and the send skips the amendment question.
		/// </summary>
		private bool m_AmendExpected;
		/// <summary>
		/// Non-null when the status forbids sending; UpdateButtons greys OK and the status shows
		/// the reason as a tooltip.
		/// </summary>
		private string m_CannotSendReason;
		/// <summary>
		/// Gathers the whole report into a ReportChoice. The configuration is the one saved from
		/// the details page once there is one, else the combo box's item, with the
		/// new-configuration sentinel mapped to null. The OWC flag needs the row offered and the
		/// box ticked. It also runs for every status check, so it must stay cheap and run on the UI
		/// thread.
		/// </summary>
		private ReportChoice CurrentChoice()
		{
			OwEquipmentConfiguration config = m_ChosenConfiguration ?? cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			return new ReportChoice
			{
				EventNumbers = SelectedEventNumbers,
				Negative = IsNegative,
				Details = m_Details,
				Configuration = config == NEW_SET ? null : config,
				Conditions = Conditions,
				AttachedFiles = AttachedFiles,
				Email = tbxEmail.Text.Trim(),
				Station = StationName,
				StationInfo = MyStationNamed(StationName),
				SubmitToOwc = m_OwcSubmitOffered && m_ChkOwcSubmit != null && m_ChkOwcSubmit.Checked
			};
		}

		/// <summary>
		/// Set only by a successful SaveDetailsAndConfiguration; btnOK_Click does nothing without
		/// it.
		/// </summary>
		private OwEquipmentConfiguration m_ChosenConfiguration;
		private Panel m_PnlConditions;
		/// <summary>
		/// The name SuggestStation last put in the station box, so a later suggestion may replace
		/// it; null once the name is the user's or came from the earlier report.
		/// </summary>
		private string m_SuggestedStation;
		private ComboBox m_CbxStation;
		private Label m_LblStation;

		/// <summary>The result of the last submission status check</summary>
		private OccRepReport m_LastCheck;
		private ComboBox m_CbxClouds;
		private ComboBox m_CbxStability;
		private TextBox m_TbxArchivedComments;
		private TextBox m_TbxReviewerComments;
		private Button m_BtnAttachFile;
		private Label m_LblAttachedFile;
		private string m_AttachedFile;
		/// <summary>
		/// False while the constructor fills the controls, so their change handlers neither save
		/// the region nor start checks.
		/// </summary>
		private bool m_Loaded;
		private Button m_BtnNext;
		private Button m_BtnPrevious;
		private Panel m_PnlSubmission;
		private TextBox m_TbxLog;
		private Panel m_PnlHeader;
		private Label m_LblHeaderPage;
		/// <summary>
		/// Used by DragWindow to let Windows move the borderless window.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool ReleaseCapture();
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
		/// <summary>
		/// A non-client left-button press on the caption, which starts Windows' own window-move
		/// loop.
		/// </summary>
		private const int WM_NCLBUTTONDOWN = 0xA1;
		private const int HTCAPTION = 2;
		/// <summary>
		/// Sites farther than this from the announced station get the offer of the station's
		/// coordinates.
		/// </summary>
		private const double STATION_DISTANCE_M = 50;

		/// <summary>
		/// Great-circle distance by the haversine formula on a sphere of radius 6,371,000 m, from
		/// angles in degrees. Math.Min(1, ...) keeps rounding from pushing Asin's argument above 1.
		/// Example: two points 0.001 degrees of latitude apart on one meridian give c of about
		/// 1.745e-5 radians, about 111 m.
		/// </summary>
		internal static double DistanceMetres(double longitude1, double latitude1, double longitude2, double latitude2)
		{
			double dLat = (latitude2 - latitude1) * Math.PI / 180;
			double dLon = (longitude2 - longitude1) * Math.PI / 180;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
						Math.Cos(latitude1 * Math.PI / 180) * Math.Cos(latitude2 * Math.PI / 180) *
						Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			double c = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
			return 6371000 * c;
		}

		/// <summary>
		/// Order matters: the events page must exist before ShowOccultation fills its labels, and
		/// the pages before the region is selected, because selecting it runs ShowPage. m_Loaded
		/// stays false until the end, so the handlers fired by filling the controls neither save
		/// nor check. The earlier report is applied after the saved details so its values win.
		/// </summary>
		internal frmSubmitReport(ReportedOccultation occultation, IList<ReportedEvent> events, TotaReport previousReport = null, LightCurveProcessing timing = null)
		{
			m_Timing = timing;
			InitializeComponent();
			CreateHeader();
			// The nearest city's caption names the state and country too - the text box takes the rest of the row
			label21.Text = "Nearest City/Town, State, Country:";
			label21.AutoSize = true;
			label21.TextAlign = ContentAlignment.MiddleLeft;
			label21.Location = new Point(0, label21.Top);
			// The text box starts 7 px after the caption's measured width and runs to the panel's
			// right edge.
			int cityLeft = label21.PreferredWidth + 7;
			tbxNearestCity.Location = new Point(cityLeft, tbxNearestCity.Top);
			tbxNearestCity.Width = pnlCoordinates.Width - cityLeft;
			m_Events = events ?? new List<ReportedEvent>();
			CreateEventsPage();
			// A null occultation becomes an empty one, shown as "(not identified)" with no link.
			ShowOccultation(occultation ?? new ReportedOccultation());
			CreateConditionsPage();
			CreateSubmissionPage();
			CreateWizardButtons();
			// Hidden until a region is chosen and the details page is reached; ShowPage decides
			// from then on.
			pnlControls.Visible = false;
			btnOK.Enabled = false;
			lblMessage.Text = "Please select a region";
			tbxNearestCity.TextChanged += (s, e) => SetDirty();
			m_Details = OwReportingConfig.Read() ?? new OwReportingDetails();
			cbxMethod.SelectedIndex = 0;
			// RegionItem gives -1 for an unknown code, leaving no region selected and the "Please
			// select a region" message showing.
			cbxRegion.SelectedIndex = RegionItem(m_Details.Region);
			ShowRegionSite();
			// Runs once the window is on screen: the status check and station lookup report back
			// through BeginInvoke, which needs the window's handle.
			Shown += (s, e) =>
			{
				ShowPage();
				CheckSubmissionStatus();
				LookUpTheStations();
			};

			// Fills the configurations with the new-configuration item last, and selects the one
			// whose name matches the current name, ignoring case (the last match if several do).
			// With no match nothing is selected.
			cbxConfiguration.Items.Clear();
			int current = -1;
			foreach (OwEquipmentConfiguration config in m_Details.Configurations)
			{
				cbxConfiguration.Items.Add(config);
				if (config.Name.Equals(m_Details.CurrentConfigurationName, StringComparison.InvariantCultureIgnoreCase))
					current = cbxConfiguration.Items.Count - 1;
			}
			cbxConfiguration.Items.Add(NEW_SET);
			// Greyed until cbxConfiguration_SelectedIndexChanged enables them for a selected
			// configuration.
			pnlCfgDetail.Enabled = false;
			cbxPermanent.Enabled = false;
			pnlCoordinates.Enabled = false;
			cbxConfiguration.SelectedIndex = current;

			tbxObserver.Text = m_Details.Observers;
			tbxObserver2.Text = m_Details.Observer2;
			chkEtAl.Checked = m_Details.EtAl;
			tbxEmail.Text = m_Details.Email;

			m_PreviousReport = previousReport;
			if (previousReport != null)
				ApplyPreviousReport(previousReport);
			// Any extra error from the earlier report is never carried into this one.
			m_TimingCorrections = WithoutExtraError(m_TimingCorrections);
			ShowTimingCorrections();
			ShowPage();
			BraladorLook.TintControls(this);
			StyleAsReport();
			// Only now do the change handlers save settings and start status checks.
			m_Loaded = true;
		}

		/// <summary>Fills the pages from the earlier report of this observation</summary>
		private void ApplyPreviousReport(TotaReport report)
		{
			// Only a list with tick boxes (several events) is ticked from the earlier report; an
			// event failing its test is never ticked.
			if (m_LvEvents.CheckBoxes)
			{
				bool[] ticks = TotaReportJson.ReportedEventTicks(report, DTimesAsReportedBy(report), 10);
				if (ticks != null)
					for (int i = 0; i < m_Events.Count && i < ticks.Length; i++)
						EventItem(m_Events[i]).Checked = ticks[i] && !m_Events[i].TestFailed;
			}
			// Corrections are taken only when they set something; otherwise none apply.
			m_TimingCorrections = report.TimingCorrections != null && report.TimingCorrections.Any ? report.TimingCorrections : null;
			ShowTimingCorrections();
			if (!report.Positive)
				m_TabsResult.SelectedTab = m_TabNegative;
			if (!string.IsNullOrEmpty(report.Region))
			{
				// Finds the item whose region code matches the earlier report's region name; no
				// match keeps the saved region.
				int item = Array.FindIndex(REGION_CODES, code => OccRepClient.RegionOf(code) == report.Region);
				if (item >= 0)
					cbxRegion.SelectedIndex = item;
			}
			if (report.ObserverNames != null && report.ObserverNames.Count > 0)
			{
				tbxObserver.Text = report.ObserverNames[0];
				tbxObserver2.Text = report.ObserverNames.Count > 1 ? report.ObserverNames[1] : string.Empty;
				chkEtAl.Checked = report.MoreObserversThanListed;
			}
			if (!string.IsNullOrWhiteSpace(report.Email))
				tbxEmail.Text = report.Email.Trim();
			// The first saved configuration the earlier report matches is selected; none leaves
			// the current selection.
			int config = m_Details.Configurations.FindIndex(x => TotaReportJson.MatchesConfiguration(report, x));
			if (config >= 0)
				cbxConfiguration.SelectedIndex = config;
			string clouds = TotaReportJson.TransparencyItem(report.Transparency);
			// A transparency or stability with no matching item leaves the combo box as it was.
			if (clouds != null)
				m_CbxClouds.SelectedIndex = Array.IndexOf(CLOUDS, clouds);
			string stability = TotaReportJson.StabilityItem(report.Stability);
			if (stability != null)
				m_CbxStability.SelectedIndex = Array.IndexOf(STABILITY, stability);
			if (!string.IsNullOrWhiteSpace(report.Station))
			{
				// A station from the earlier report counts as the user's, so SuggestStation won't
				// replace it.
				SetStationName(report.Station);
				m_SuggestedStation = null;
			}
			// SetText ignores blank text, so an empty earlier comment keeps the grey hint.
			SetText(m_TbxArchivedComments, report.Comments);
			SetText(m_TbxReviewerComments, TotaReportJson.ObserversReviewerComments(report.ReviewerComments));
		}

		protected override CreateParams CreateParams
		{
			get
			{
				// Read by Windows Forms when the window's handle is created.
				CreateParams create = base.CreateParams;
				create.ClassStyle |= 0x00020000; // CS_DROPSHADOW - shadow round the borderless window
				return create;
			}
		}

		/// <summary>
		/// On a left press on the banner, the capture is released and Windows is told the press hit
		/// the caption, so it moves the window itself. Any failure is only traced.
		/// </summary>
		private void DragWindow(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			// Let Windows move the borderless window
			try
			{
				ReleaseCapture();
				SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Paints the window, then forces the native handle of every control, including those on
		/// pages not yet shown.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Update();
			CreateHandles(this);
		}

		/// <summary>
		/// Depth first: each child's handle is created before its own children are visited.
		/// </summary>
		private static void CreateHandles(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				// Reading Handle creates the native window when there is none yet.
				if (!child.IsHandleCreated)
					_ = child.Handle;
				CreateHandles(child);
			}
		}

		/// <summary>How many of the first events may be ticked at first</summary>
		private const int EVENTS_TICKED_AT_FIRST = 2;

		/// <summary>
		/// Builds the first page in a panel the same size and place as the details panel. It holds
		/// the event title with its link and Change button, the station box with its debounced
		/// status check, the status and OWC rows, and Positive/Negative tabs. Tick boxes appear
		/// only for more than one event, and a double star's star rows follow its tick. Handlers
		/// keep failed events unticked and refresh the hint and the OWC row.
		/// </summary>
		private void CreateEventsPage()
		{
			m_PnlEvents = new Panel { Location = pnlControls.Location, Size = pnlControls.Size, Visible = false };

			Font bold = new Font(Font, FontStyle.Bold);
			// The event's name, as a link to its page when it has one, with Change... beside it
			int linkWidth = btnCancel.Right - pnlControls.Left;
			Label lblEventCaption = new Label { Text = "Event reported:", Font = bold, AutoSize = true, Location = new Point(0, 4) };
			// Leaves room on the right for the 70 px Change button with its gaps; a longer title
			// ends in an ellipsis.
			m_LblEventTitle = new LinkLabel { Font = new Font(Font.FontFamily, 10, FontStyle.Bold), AutoSize = true, AutoEllipsis = true, UseMnemonic = false, Location = new Point(12, 24), MaximumSize = new Size(linkWidth - 70 - 8 - 12, 20) };
			m_LblEventTitle.LinkClicked += (s, e) => OpenLink(e.Link.LinkData as string);
			m_BtnChangeEvent = new Button { Text = "Change...", Size = new Size(70, 21), Location = new Point(linkWidth - 70, 23), UseVisualStyleBackColor = true };
			m_BtnChangeEvent.Click += (s, e) => ChangeTheEvent();
			m_ToolTip.SetToolTip(m_BtnChangeEvent, "Choose another event in Identify the Event.");
			// The prediction's details, below it, with the station's name
			m_LblEventDetails = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Location = new Point(12, 46), Size = new Size(linkWidth - 12, 16) };
			m_LblStation = new Label { Text = "Station:", Font = bold, AutoSize = true, Location = new Point(0, 75 + 3) };

			m_CbxStation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Size = new Size(170, 21), Location = new Point(m_LblStation.PreferredWidth + 6, 75), MaxLength = 200 };
			m_StationTimer = new Timer { Interval = 700 }; // check only once the typing stops
			// Stops itself, so a pause in typing starts one check, not one every 700 ms.
			m_StationTimer.Tick += (s, e) => { m_StationTimer.Stop(); CheckSubmissionStatus(); };
			m_CbxStation.SelectedIndexChanged += (s, e) => { if (m_Loaded) CheckSubmissionStatus(); };
			// Each keystroke restarts the timer, pushing the check back until typing pauses.
			m_CbxStation.TextChanged += (s, e) =>
			{
				if (!m_Loaded)
					return;
				m_StationTimer.Stop();
				m_StationTimer.Start();
			};
			// Leaving the box checks at once instead of waiting for the timer.
			m_CbxStation.Leave += (s, e) => { m_StationTimer.Stop(); CheckSubmissionStatus(); };
			m_ToolTip.SetToolTip(m_CbxStation, "The name of this station when you observe the event from several -\na report for each. May be left empty. Your stations on this event as\nannounced in OccultWatcher Cloud are listed.");
			// The status sits beside the station's name - its rows read Submission status / OWC report
			int yStatus = 78 - (int)Math.Round(0.75 * bold.Height);
			m_LblStatusCaption = new Label { Text = "Submission status:", Font = bold, AutoSize = true, Location = new Point(m_PnlEvents.Width / 2, yStatus) };
			m_LblStatus = new Label { Font = bold, AutoSize = true, UseMnemonic = false, Location = new Point(m_LblStatusCaption.Right + 6, yStatus), ForeColor = SystemColors.GrayText };
			m_Spinner = new Spinner { Visible = false };
			m_LblStatusCount = new Label { AutoSize = true, UseMnemonic = false, Location = new Point(0, yStatus), ForeColor = SystemColors.GrayText };
			// ...and the result reported on the event's page in OccultWatcher Cloud, with a tick box to report it there too
			m_LblOwcCaption = new Label { Text = "OWC report:", Font = bold, AutoSize = true, Location = new Point(m_LblStatusCaption.Left, yStatus + bold.Height + 4) };
			m_LblOwcStatus = new Label { Font = bold, AutoSize = true, UseMnemonic = false, Location = new Point(m_LblOwcCaption.Right + 6, m_LblOwcCaption.Top), ForeColor = SystemColors.GrayText };
			// Hidden until UpdateOwcReportRow offers it.
			m_ChkOwcSubmit = new CheckBox { AutoSize = true, Visible = false, Checked = true };
			m_ToolTip.SetToolTip(m_ChkOwcSubmit, "Also report the result on your station in OccultWatcher Cloud,\nonce OccRep has taken the report.");
			LayoutStatusRow();

			// A single event is reported without a tick box; SelectedEvents then takes every event
			// passing its test.
			bool manyEvents = m_Events.Count > 1;
			Label lblResult = new Label { Text = manyEvents ? "Result reported - tick the events to report, or Negative:" : "Result reported:", Font = bold, AutoSize = true, Location = new Point(0, 120) };
			m_TabsResult = new TabControl { Location = new Point(12, 120 + 18), Size = new Size(linkWidth - 12, 118) };
			m_TabPositive = new TabPage("Positive") { UseVisualStyleBackColor = true, Padding = new Padding(0) };
			m_TabNegative = new TabPage("Negative") { UseVisualStyleBackColor = true, Padding = new Padding(0) };
			m_TabsResult.TabPages.AddRange(new[] { m_TabPositive, m_TabNegative });
			m_TabsResult.SelectedIndexChanged += (s, e) => UpdateEventsHint();
			m_ToolTip.SetToolTip(m_TabsResult, "Positive: the occultation was seen - the events' times are reported.\nNegative: no occultation was seen - the recording is reported as a miss.");
			// The last column takes the width left over after the fixed columns, a 4 px margin and
			// the vertical scroll bar.
			int colWidth = m_TabsResult.Width - 8;
			m_LvEvents = new ListView
			{
				View = View.Details, CheckBoxes = manyEvents, FullRowSelect = true, MultiSelect = false, HideSelection = true,
				HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill
			};
			m_LvEvents.Columns.Add("Event", 70);
			m_LvEvents.Columns.Add("D (UT)", 140);
			m_LvEvents.Columns.Add("R (UT)", 140);
			m_LvEvents.Columns.Add("Duration", 70);
			m_LvEvents.Columns.Add(string.Empty, colWidth - 70 - 140 - 140 - 70 - 4 - SystemInformation.VerticalScrollBarWidth);
			m_TabPositive.Controls.Add(m_LvEvents);

			m_LvNegative = new ListView
			{
				View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = true,
				HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill
			};
			m_LvNegative.Columns.Add("Event", 70);
			m_LvNegative.Columns.Add("Recording Started (UT)", 140);
			m_LvNegative.Columns.Add("Recording Ended (UT)", 140);
			m_LvNegative.Columns.Add(string.Empty, colWidth - 70 - 140 - 140 - 4 - SystemInformation.VerticalScrollBarWidth);
			m_TabNegative.Controls.Add(m_LvNegative);
			// Shows "-" times at this point because m_Occultation is still null; ShowOccultation
			// fills the row again.
			FillNegativeRow();

			// A 2-event non-nested candidate set ticks both at first - every other case starts unticked
			bool[] tickedAtFirst = TickedAtFirst();
			for (int i = 0; i < m_Events.Count; i++)
			{
				ReportedEvent ev = m_Events[i];
				bool isStar = ev.Stars != null;
				// Ticked only when there are tick boxes and TickedAtFirst allows it.
				ListViewItem item = new ListViewItem("Event " + ev.Number) { Tag = ev, UseItemStyleForSubItems = false, Checked = manyEvents && tickedAtFirst[i] };
				item.SubItems.Add(isStar ? string.Empty : ev.DTime ?? "-");
				item.SubItems.Add(isStar ? string.Empty : ev.RTime ?? "-");
				item.SubItems.Add(isStar ? string.Empty : ev.Duration ?? "-");
				// The verdict cell keeps its own colour because UseItemStyleForSubItems is off; an
				// empty VerdictColour falls back to the window text colour.
				item.SubItems.Add(new ListViewItem.ListViewSubItem(item, ev.Verdict ?? string.Empty,
					ev.VerdictColour.IsEmpty ? SystemColors.WindowText : ev.VerdictColour, SystemColors.Window, Font));
				if (ev.TestFailed)
				{
					item.ForeColor = SystemColors.GrayText;
					// The greying stops before the last cell, the verdict.
					for (int c = 1; c < item.SubItems.Count - 1; c++) // every column but the verdict, which carries the colour
						item.SubItems[c].ForeColor = SystemColors.GrayText;
				}
				m_LvEvents.Items.Add(item);
				// A double star shows the two stars' events under it - each with its own D and R, ticked with the double
				if (ev.Stars != null)
					foreach (ReportedStar star in ev.Stars)
					{
						// Star rows carry a ReportedStar tag and start with their double's tick.
						ListViewItem sub = new ListViewItem("   Star " + star.Letter) { Tag = star, UseItemStyleForSubItems = false, Checked = item.Checked };
						sub.SubItems.Add(star.DTime ?? "-");
						sub.SubItems.Add(star.RTime ?? "-");
						sub.SubItems.Add(star.Duration ?? "-");
						sub.SubItems.Add(new ListViewItem.ListViewSubItem(sub, star.Note ?? string.Empty, SystemColors.GrayText, SystemColors.Window, Font));
						m_LvEvents.Items.Add(sub);
					}
			}
			// ItemCheck runs before the change and may override it. A star row is forced to its
			// double's current state, so a click on a star row is undone. When the double's tick
			// changes, ItemChecked below sets its stars, and at that point the double already
			// holds the new state, so the override agrees.
			m_LvEvents.ItemCheck += (s, e) =>
			{
				object tag = e.Index >= 0 && e.Index < m_LvEvents.Items.Count ? m_LvEvents.Items[e.Index].Tag : null;
				ReportedStar star = tag as ReportedStar;
				if (star != null) // a star's row follows its event's tick - the double is reported as one unit
					e.NewValue = EventItem(star.Event).Checked ? CheckState.Checked : CheckState.Unchecked;
				else if (tag is ReportedEvent && ((ReportedEvent)tag).TestFailed) // an event failing its STE / ARV test can't be ticked
					e.NewValue = CheckState.Unchecked;
			};
			// ItemChecked runs after the change, so e.Item.Checked already holds the new state.
			m_LvEvents.ItemChecked += (s, e) =>
			{
				ReportedEvent reported = e.Item.Tag as ReportedEvent;
				if (reported != null && reported.Stars != null) // the double's events follow its tick
					foreach (ListViewItem star in m_LvEvents.Items.Cast<ListViewItem>().Where(x => x.Tag is ReportedStar && ((ReportedStar)x.Tag).Event == reported))
						star.Checked = e.Item.Checked;
				UpdateEventsHint();
			};
			// Negative straight away when every event failed its test
			if (!m_Events.Any(x => !x.TestFailed))
				m_TabsResult.SelectedTab = m_TabNegative;

			m_LblEventsHint = new Label { AutoSize = false, UseMnemonic = false, Location = new Point(12, m_TabsResult.Bottom + 6), Size = new Size(linkWidth - 12, 48), ForeColor = SystemColors.GrayText };
			m_PnlEvents.Controls.AddRange(new Control[] { lblEventCaption, m_LblEventTitle, m_BtnChangeEvent, m_LblEventDetails, m_LblStation, m_CbxStation, m_LblStatusCaption, m_Spinner, m_LblStatus, m_LblStatusCount, m_LblOwcCaption, m_LblOwcStatus, m_ChkOwcSubmit, lblResult, m_TabsResult, m_LblEventsHint });
			pnlMessage.Controls.Add(m_PnlEvents);
			// Added after the hint handlers, so on a tab change the hint is refreshed first and
			// then the OWC row.
			m_TabsResult.SelectedIndexChanged += (s, e) => UpdateOwcReportRow();
			m_CbxStation.SelectedIndexChanged += (s, e) => UpdateOwcReportRow();
			m_CbxStation.TextChanged += (s, e) => UpdateOwcReportRow();
			UpdateEventsHint();
			UpdateOwcReportRow();
		}

		/// <summary>
		/// Shows an event: refills the Negative row, sets the title with a link over its whole text
		/// only when there is a URL, and replaces the announced stations, keeping only named ones.
		/// It then re-runs the station suggestion and the OWC row.
		/// </summary>
		private void ShowOccultation(ReportedOccultation occultation)
		{
			m_Occultation = occultation;
			FillNegativeRow();
			m_LblEventTitle.Text = string.IsNullOrEmpty(occultation.Title) ? "(not identified)" : occultation.Title;
			m_LblEventTitle.Links.Clear();
			if (!string.IsNullOrEmpty(occultation.Url))
				m_LblEventTitle.Links.Add(0, m_LblEventTitle.Text.Length, occultation.Url);
			m_ToolTip.SetToolTip(m_LblEventTitle, string.IsNullOrEmpty(occultation.Url) ? null : "Open the event's page on OccultWatcher Cloud");
			m_LblEventDetails.Text = occultation.Details ?? string.Empty;
			m_MyStations = (occultation.MyStations ?? new OwcMyStation[0]).Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToArray();
			SuggestStation();
			UpdateOwcReportRow();
		}

		/// <summary>
		/// A refit closes the form with Retry; a new event is shown and its stations looked up; a
		/// null change does nothing.
		/// </summary>
		private void ChangeTheEvent()
		{
			if (ChangeEvent == null)
				return;
			ReportedOccultationChange change = ChangeEvent(this);
			if (change == null)
				return;
			if (change.RefitNeeded)
			{
				RefitRequested = true;
				DialogResult = DialogResult.Retry;
				Close();
				return;
			}
			if (change.Occultation != null)
			{
				ShowOccultation(change.Occultation);
				LookUpTheStations();
			}
		}

		/// <summary>Starts a lookup of the stations announced on the event in OccultWatcher Cloud</summary>
		private void LookUpTheStations()
		{
			ReportedOccultation occultation = m_Occultation;
			Func<string, OwcMyStation[]> lookUp = LookUpMyStations;
			if (lookUp == null || occultation == null || string.IsNullOrEmpty(occultation.OwcEventId))
				return;
			m_OwcLookingUp = true;
			UpdateOwcReportRow();
			string eventId = occultation.OwcEventId;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				OwcMyStation[] stations = null;
				try
				{
					stations = lookUp(eventId);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
				try
				{
					BeginInvoke(new Action(() =>
					{
						if (IsDisposed || m_Occultation != occultation) // the event changed meanwhile
							return;
						m_OwcLookingUp = false;
						if (stations != null)
						{
							// Stored on the event as well, so showing the same event again starts
							// from these stations.
							occultation.MyStations = stations;
							m_MyStations = stations.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToArray();
							SuggestStation();
						}
						UpdateOwcReportRow();
					}));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>
		/// Builds the conditions page: clouds and stability on one row, the two comment boxes with
		/// grey hints, and the optional extra file. ShowAttachedFile sets the file row's first
		/// texts.
		/// </summary>
		private void CreateConditionsPage()
		{
			m_PnlConditions = new Panel { Location = pnlControls.Location, Size = pnlControls.Size, Visible = false };

			int width = m_PnlConditions.Width - 10;
			Font bold = new Font(Font, FontStyle.Bold);
			Label lblClouds = new Label { Text = "Clouds:", Font = bold, AutoSize = true };
			Label lblStability = new Label { Text = "Stability:", Font = bold, AutoSize = true };
			// The combo boxes share a row - each one's box starts right after its label's caption
			Label[] captions = { lblClouds, lblStability };
			int captionsWidth = captions.Sum(l => TextRenderer.MeasureText(l.Text, l.Font).Width);
			// Two equal boxes share what is left after both captions and 12 + 14 px of gaps; for
			// example a width of 584 with captions of 45 and 58 px gives (584 - 103 - 26) / 2 =
			// 227 px each.
			int boxWidth = (width - captionsWidth - 12 - 14) / 2;
			m_CbxClouds = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(boxWidth, 21) };
			m_CbxClouds.Items.AddRange(CLOUDS.Cast<object>().ToArray());
			m_CbxStability = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(boxWidth, 21) };
			m_CbxStability.Items.AddRange(STABILITY.Cast<object>().ToArray());
			Control[] boxes = { m_CbxClouds, m_CbxStability };
			int x = 0;
			// Each caption sits at x, its box 6 px after the caption's measured width, and the
			// next caption 14 px after the box.
			for (int i = 0; i < captions.Length; i++)
			{
				captions[i].Location = new Point(x, 0 + 9);
				x += TextRenderer.MeasureText(captions[i].Text, captions[i].Font).Width + 6;
				boxes[i].Location = new Point(x, 0 + 6);
				x += boxWidth + 14;
			}

			Label lblObs = new Label { Text = "Observation Comments (to be archived):", AutoSize = true, Location = new Point(0, HEADER_HEIGHT) };
			m_TbxArchivedComments = new TextBox { Location = new Point(0, 58), Size = new Size(width, 20) };
			SetHint(m_TbxArchivedComments, "Short important comments about this observation - if needed");
			Label lblReviewer = new Label { Text = "Comments for the reviewer:", AutoSize = true, Location = new Point(0, 96) };
			m_TbxReviewerComments = new TextBox
			{
				Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
				Location = new Point(0, 114), Size = new Size(width, 130)
			};
			SetHint(m_TbxReviewerComments, "Optional comments that you think might help in the review of this observation");

			// An extra file to submit with the report
			m_BtnAttachFile = new Button { Location = new Point(0, m_TbxReviewerComments.Bottom + 10), Size = new Size(100, 23), UseVisualStyleBackColor = true };
			m_BtnAttachFile.Click += (s, e) => AttachOrRemoveFile();
			m_LblAttachedFile = new Label
			{
				AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
				Location = new Point(m_BtnAttachFile.Right + 8, m_BtnAttachFile.Top), Size = new Size(width - m_BtnAttachFile.Right - 8, m_BtnAttachFile.Height)
			};
			Label lblAttachNote = new Label
			{
				Text = "The .lc file, TOTA logs and screenshots are automatically included with the report.",
				AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(0, m_BtnAttachFile.Bottom + 8)
			};
			ShowAttachedFile();

			m_PnlConditions.Controls.AddRange(new Control[] { lblClouds, m_CbxClouds, lblStability, m_CbxStability, lblObs, m_TbxArchivedComments, lblReviewer, m_TbxReviewerComments, m_BtnAttachFile, m_LblAttachedFile, lblAttachNote });
			pnlMessage.Controls.Add(m_PnlConditions);
		}

		/// <summary>
		/// Removes the attached file when there is one; otherwise asks for a file, and a cancelled
		/// dialog changes nothing.
		/// </summary>
		private void AttachOrRemoveFile()
		{
			if (m_AttachedFile != null)
			{
				m_AttachedFile = null;
				ShowAttachedFile();
				return;
			}
			using (OpenFileDialog dlg = new OpenFileDialog { Title = "Attach a File to the Report", Filter = "All files (*.*)|*.*", Multiselect = false, CheckFileExists = true })
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					m_AttachedFile = dlg.FileName;
					ShowAttachedFile();
				}
		}

		private void ShowAttachedFile()
		{
			bool attached = m_AttachedFile != null;
			m_BtnAttachFile.Text = attached ? "Remove File" : "Attach File...";
			m_LblAttachedFile.Text = attached ? Path.GetFileName(m_AttachedFile) : "Additional file to submit with the report (not required).";
			m_LblAttachedFile.ForeColor = attached ? SystemColors.ControlText : SystemColors.GrayText;
			m_ToolTip.SetToolTip(m_LblAttachedFile, attached ? m_AttachedFile : null);
			m_ToolTip.SetToolTip(m_BtnAttachFile, attached ? "Drop the attached file from the report" : "Attach a file on this computer to the report");
		}

		/// <summary>A hint shown inside an empty text box - tints grey, cleared on focus - not the submitted value</summary>
		private readonly HashSet<TextBox> m_HintShown = new HashSet<TextBox>();
		/// <summary>
		/// The hint text of each box, kept so it can be shown again on Leave or by
		/// ShowAutoReviewerNotes.
		/// </summary>
		private readonly Dictionary<TextBox, string> m_Hints = new Dictionary<TextBox, string>();
		/// <summary>
		/// Field initialisers run before the constructor's body, so the Create* methods can already
		/// use this tooltip.
		/// </summary>
		private readonly ToolTip m_ToolTip = new ToolTip();

		/// <summary>
		/// Shows the hint at once. On Enter a showing hint is cleared; on Leave a blank box,
		/// whitespace included, shows it again. TextOf reports a box with its hint as empty.
		/// </summary>
		private void SetHint(TextBox box, string hint)
		{
			m_Hints[box] = hint;
			Action show = () =>
			{
				box.ForeColor = SystemColors.GrayText;
				box.Text = m_Hints[box];
				m_HintShown.Add(box);
			};
			show();
			box.Enter += (s, e) =>
			{
				if (!m_HintShown.Contains(box))
					return;
				m_HintShown.Remove(box);
				box.Text = string.Empty;
				box.ForeColor = SystemColors.WindowText;
			};
			box.Leave += (s, e) => { if (box.Text.Trim().Length == 0) show(); };
		}

		/// <summary>Shows the hint again in a box SetHint has already set up</summary>
		private void ShowHint(TextBox box, string hint)
		{
			// Adds no handlers: it is meant for a box that SetHint already wired.
			m_Hints[box] = hint;
			box.ForeColor = SystemColors.GrayText;
			box.Text = hint;
			m_HintShown.Add(box);
		}

		private string StationName
		{
			// Always trimmed; an empty name means no station.
			get { return m_CbxStation.Text.Trim(); }
		}

		private void SetStationName(string name)
		{
			m_CbxStation.Text = (name ?? string.Empty).Trim();
		}

		/// <summary>When the user has announced exactly one station on the event, suggest it as the station</summary>
		private void SuggestStation()
		{
			string[] names = m_MyStations.Select(s => s.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			string previous = StationName;
			m_CbxStation.Items.Clear();
			m_CbxStation.Items.AddRange(names.Cast<object>().ToArray());
			// A non-empty name differing from the last suggestion came from the user or the
			// earlier report.
			if (previous.Length > 0 && (m_SuggestedStation == null || !previous.Equals(m_SuggestedStation, StringComparison.OrdinalIgnoreCase)))
			{
				SetStationName(previous); // typed by the user - never overwritten
				return;
			}
			string suggested = names.Length == 1 ? names[0] : null;
			SetStationName(suggested);
			m_SuggestedStation = suggested;
		}

		/// <summary>The announced station with this name, if the user has typed one of their announced stations</summary>
		private OwcMyStation MyStationNamed(string name)
		{
			// Null for an empty name or one that matches no announced station.
			return string.IsNullOrEmpty(name) ? null : m_MyStations.FirstOrDefault(s => SameStation(s.Name, name));
		}

		private static bool SameStation(string a, string b)
		{
			// Ignores case and runs of whitespace: "My  Obs" and "my obs" are the same station.
			// Null counts as empty.
			return string.Equals(SingleSpaced(a), SingleSpaced(b), StringComparison.OrdinalIgnoreCase);
		}

		private static string SingleSpaced(string text)
		{
			// Trims, then turns each run of whitespace into one space.
			return Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");
		}

		/// <summary>When the user has reported this event from other stations, asks whether this is a new station or an update of one of them (returns false on cancel)</summary>
		private bool AskNewOrSubmittedStation()
		{
			// Without a successful check, or without reported sites, there is nothing to ask.
			if (m_LastCheck == null || m_LastCheck.YourSites == null)
				return true;
			string station = StationName;
			string[] submitted = m_LastCheck.YourSites.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
			// Also true when the name matches one of the sites, since that is an update of it.
			if (submitted.Length == 0 || submitted.Any(x => SameStation(x, station)))
				return true;
			using (frmStationChoice choice = new frmStationChoice(station, submitted))
			{
				if (choice.ShowDialog(this) != DialogResult.OK)
					return false;
				// A picked site replaces the typed name; a new station keeps it.
				if (choice.ChosenSite != null)
				{
					SetStationName(choice.ChosenSite);
					m_SuggestedStation = null; // typed by the user - never overwritten by the single-station suggestion
				}
			}
			return true;
		}

		/// <summary>When the site is more than 50 m from the announced station, offers the station's coordinates instead (once)</summary>
		private void AskStationCoordinates()
		{
			OwcMyStation station = MyStationNamed(StationName);
			double longitude, latitude;
			if (station == null || !cbxPermanent.Checked || !AngleToDouble(tbxLong.Text, out longitude) || !AngleToDouble(tbxLat.Text, out latitude))
				return;
			if (cbxEW.SelectedIndex == 1)
				longitude = -longitude;
			if (cbNS.SelectedIndex == 1)
				latitude = -latitude;
			if (DistanceMetres(longitude, latitude, station.Longitude, station.Latitude) <= STATION_DISTANCE_M)
				return;
			// The coordinates are rounded to six decimals in the key, so the same station and site
			// are asked about once, and edited coordinates are asked about again.
			string key = string.Format(CultureInfo.InvariantCulture, "{0}|{1:0.000000}|{2:0.000000}", station.StationNo, longitude, latitude);
			if (!m_CoordinatesAsked.Add(key))
				return;
			string question = string.Format(CultureInfo.InvariantCulture,
				"The site's coordinates differ from those of your OccultWatcher Cloud station '{0}':\r\n\r\n" +
				"    this site:    {1:0.00000}, {2:0.00000}\r\n    the station: {3:0.00000}, {4:0.00000}   (longitude, latitude)\r\n\r\n" +
				"Use the station's coordinates as announced ({5:0} m away)?",
				station.Name, longitude, latitude, station.Longitude, station.Latitude,
				DistanceMetres(longitude, latitude, station.Longitude, station.Latitude));
			if (MessageBox.Show(this, question, "Submit Report", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;
			// Recorded only on Yes, so the reviewer sees the coordinates were replaced.
			Acknowledge(question);
			tbxLong.Text = DoubleToAngle(station.Longitude);
			cbxEW.SelectedIndex = station.Longitude >= 0 ? 0 : 1;
			tbxLat.Text = DoubleToAngle(station.Latitude);
			cbNS.SelectedIndex = station.Latitude >= 0 ? 0 : 1;
			if (station.AltitudeMsl.HasValue)
			{
				// metres above mean sea level
				tbxAltitude.Text = Math.Round(station.AltitudeMsl.Value).ToString(CultureInfo.InvariantCulture);
				cbxMFt.SelectedIndex = 0;
				// Selected only when the datum list has an "MSL" item; otherwise the datum is left
				// as it was.
				int msl = cbxAltType.Items.IndexOf("MSL");
				if (msl >= 0)
					cbxAltType.SelectedIndex = msl;
			}
			SetDirty();
		}

		/// <summary>The text in a text box - empty until the user typed something, whatever a hint's in it</summary>
		private string TextOf(TextBox box)
		{
			return m_HintShown.Contains(box) ? string.Empty : box.Text.Trim();
		}

		private void CreateSubmissionPage()
		{
			m_PnlSubmission = new Panel { Location = pnlControls.Location, Size = pnlControls.Size, Visible = false };
			Label lblLog = new Label { Text = "Submitting the report:", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(0, 4) };
			m_TbxLog = new TextBox
			{
				Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
				BackColor = SystemColors.Window, Location = new Point(0, 24),
				Size = new Size(m_PnlSubmission.Width - 6, m_PnlSubmission.Height - 28), TabStop = false
			};
			m_PnlSubmission.Controls.AddRange(new Control[] { lblLog, m_TbxLog });
			pnlMessage.Controls.Add(m_PnlSubmission);
		}

		/// <summary>
		/// Can be called from worker threads: it re-posts itself with BeginInvoke and ignores a
		/// window that is already closing. Each line starts with the local time, e.g. "14:03:07
		/// Sending ...".
		/// </summary>
		private void Log(string line)
		{
			if (InvokeRequired)
			{
				try { BeginInvoke(new Action<string>(Log), line); }
				catch (InvalidOperationException) {/* the window is closing */}
				return;
			}
			m_TbxLog.AppendText(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss}  {1}\r\n", DateTime.Now, line ?? string.Empty));
		}

		/// <summary>
		/// Next takes the OK button's place and tab order. Previous sits at the left, with the
		/// timing button on the same spot; ShowPage shows that button only on the first page, where
		/// Previous is hidden. Between Previous and OK the progress label and bar share the row
		/// with the result label, and only one is visible at a time.
		/// </summary>
		private void CreateWizardButtons()
		{
			m_BtnNext = new Button { Text = "Next >>", Location = btnOK.Location, Size = btnOK.Size, UseVisualStyleBackColor = true, TabIndex = btnOK.TabIndex };
			m_BtnNext.Click += (s, e) => GoNext();
			m_BtnPrevious = new Button { Text = "<< Previous", Location = new Point(pnlControls.Left + 1, btnOK.Top), Size = btnOK.Size, UseVisualStyleBackColor = true };
			// Never goes below the first page.
			m_BtnPrevious.Click += (s, e) => { m_Page = Math.Max(PAGE_EVENTS, m_Page - 1); ShowPage(); };
			pnlMessage.Controls.Add(m_BtnNext);
			pnlMessage.Controls.Add(m_BtnPrevious);
			// Square, with the wizard buttons' height
			m_BtnTimingCorrections = new Button { Text = "...", Location = m_BtnPrevious.Location, Size = new Size(btnOK.Height, btnOK.Height), UseVisualStyleBackColor = true };
			m_ToolTip.SetToolTip(m_BtnTimingCorrections, TIMING_CORRECTIONS_NONE);
			m_BtnTimingCorrections.Click += (s, e) => EditTimingCorrections();
			pnlMessage.Controls.Add(m_BtnTimingCorrections);
			// The progress and its bar sit in the buttons row while the report is sent - the result label takes their place otherwise
			int progressLeft = m_BtnPrevious.Right + 10;
			int progressRight = btnOK.Left - 10;
			m_LblProgress = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, ForeColor = SystemColors.GrayText, Location = new Point(progressLeft, btnOK.Top - 2), Size = new Size(progressRight - progressLeft, 15), Visible = false };
			m_ProgressBar = new ProgressBar { Location = new Point(progressLeft, btnOK.Top + 13), Size = new Size(progressRight - progressLeft, 9), Minimum = 0, Maximum = 100, Visible = false };
			m_LblResult = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(progressLeft, btnOK.Top), Size = new Size(progressRight - progressLeft, btnOK.Height), Visible = false };
			m_LblResult.Paint += (s, e) =>
			{
				// Draws a 1 px border in the label's text colour.
				using (Pen pen = new Pen(m_LblResult.ForeColor))
					e.Graphics.DrawRectangle(pen, 0, 0, m_LblResult.Width - 1, m_LblResult.Height - 1);
			};
			// The page explaining how to get direct submission for the region
			m_LblRegionNotice = new Label { AutoSize = false, UseMnemonic = false, Font = new Font(Font.FontFamily, 9.75f), Location = new Point(pnlControls.Left + 12, pnlControls.Top + HEADER_HEIGHT), Size = new Size(pnlControls.Width - 24, 60), Visible = false };
			// The region once a report page is showing - greyed, no longer changeable
			m_TbxRegionLocked = new TextBox { ReadOnly = true, BackColor = SystemColors.Window, TabStop = false, Bounds = cbxRegion.Bounds, Visible = false };
			pnlMessage.Controls.AddRange(new Control[] { m_ProgressBar, m_LblProgress, m_LblResult, m_LblRegionNotice, m_TbxRegionLocked });
			// Raised above cbxRegion, which CreateHeader moved into the same panel, so the locked
			// box covers it.
			m_TbxRegionLocked.BringToFront();
			m_LblProgress.BringToFront();
			m_ProgressBar.BringToFront();
		}

		private void OpenLink(string url)
		{
			if (string.IsNullOrEmpty(url))
				return;
			try
			{
				System.Diagnostics.Process.Start(url);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, string.Format("{0} could not be opened: {1}", url, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>The events ticked at first - the first two, when confident, passing their tests and not nested one in the other</summary>
		private bool[] TickedAtFirst()
		{
			var first = m_Events.Take(EVENTS_TICKED_AT_FIRST).ToList();
			bool nested = first.Any(inner => first.Any(outer => !ReferenceEquals(outer, inner) && inner.FromPoint >= outer.FromPoint && inner.ToPoint <= outer.ToPoint));
			return m_Events.Select((ev, i) => !nested && i < EVENTS_TICKED_AT_FIRST && ev.Confident && !ev.TestFailed).ToArray();
		}

		/// <summary>
		/// Skipped until the events page exists; ShowOccultation calls it again with the event's
		/// recording times.
		/// </summary>
		private void FillNegativeRow()
		{
			if (m_LvNegative == null)
				return;
			m_LvNegative.Items.Clear();
			ListViewItem item = new ListViewItem("Miss") { UseItemStyleForSubItems = false };
			item.SubItems.Add(m_Occultation != null && m_Occultation.RecordingStart != null ? m_Occultation.RecordingStart : "-");
			item.SubItems.Add(m_Occultation != null && m_Occultation.RecordingEnd != null ? m_Occultation.RecordingEnd : "-");
			item.SubItems.Add(new ListViewItem.ListViewSubItem(item, "Negative Detection", SystemColors.WindowText, SystemColors.Window, Font));
			m_LvNegative.Items.Add(item);
		}

		/// <summary>Asks about the doubts in the result before it is reported - false when the user declines</summary>
		private bool ConfirmTheResult()
		{
			// The prediction may be null; each prediction check below is then skipped.
			OccelmntPrediction pred = m_Occultation != null ? m_Occultation.Prediction : null;
			if (IsNegative)
			{
				// A Negative with a passing high-confidence event needs confirmation.
				List<ReportedEvent> highConf = m_Events.Where(x => x.HighConfidence && !x.TestFailed).ToList();
				if (highConf.Count > 0 && !Confirm(
					string.Format("You have selected to submit a negative report, but TOTA has found a High Confidence event ({0}).\r\n\r\nAre you sure you want to submit this report as a Miss?", Numbers(highConf))))
					return false;
			}
			else
			{
				List<ReportedEvent> selected = SelectedEvents();
				List<ReportedEvent> userSelected = selected.Where(x => x.UserSelected).ToList();
				// One question covers every user-selected event. With two of three selected events
				// user-selected, it names "The events you have selected (Events 2 and 3)" and "the
				// user selected regions".
				if (userSelected.Count > 0)
				{
					// One question for the lot, however many of them TOTA didn't find on its own
					if (!Confirm(userSelected.Count == 1 && selected.Count == 1
						? "The event you have selected was not found automatically. Please confirm you wish to report a Positive detection based on a user selected region?"
						: string.Format("{0} not found automatically. Please confirm you wish to report a Positive detection based on {1} user selected region{2}?",
						userSelected.Count == 1 ? Numbers(userSelected) + " you have selected was" : "The events you have selected (" + Numbers(userSelected) + ") were",
						userSelected.Count == 1 ? "a" : "the", userSelected.Count == 1 ? string.Empty : "s")))
						return false;
				}
				// Only for a single event with a measured drop and a positive predicted drop.
				// Example: predicted 0.50 and measured 0.35 differ by 0.15, more than 0.20 × 0.50
				// = 0.10, so the user is asked.
				if (selected.Count == 1 && selected[0].DropFraction.HasValue && m_Occultation != null && m_Occultation.PredictedDropFraction.HasValue && m_Occultation.PredictedDropFraction.Value > 0)
				{
					double measured = selected[0].DropFraction.Value, predicted = m_Occultation.PredictedDropFraction.Value;
					if (Math.Abs(measured - predicted) > DROP_DIFFERENCE_TO_CONFIRM * predicted &&
						!Confirm(string.Format("The event you have selected shows a drop that is more than {0:0}% different from the predicted drop ({1:0}% of the star's light measured, {2:0}% predicted).\r\n\r\nPlease confirm that you wish to report this particular event.", 100 * DROP_DIFFERENCE_TO_CONFIRM, 100 * measured, 100 * predicted)))
						return false;
				}
				// More than three times the prediction's timing error plus the event's own duration from the predicted time is asked about once
				DateTime? predictedSite = PredictedTimeAtSite();
				if (selected.Count == 1 && predictedSite != null && pred != null && pred.TimeErrorSec > 0 && selected[0].DTimeUtc.HasValue && selected[0].RTimeUtc.HasValue)
				{
					// Both times corrected first; the midpoint of D and R is compared with the
					// predicted time at the site.
					DateTime mid = Corrected(selected[0].DTimeUtc.Value), end = Corrected(selected[0].RTimeUtc.Value);
					double error = Math.Abs(mid.AddTicks((end.Ticks - mid.Ticks) / 2).Subtract(predictedSite.Value).TotalSeconds);
					// Example: a 4 s prediction error and a 2 s event allow 3 × 4 + 2 = 14 s, so a
					// midpoint 20 s off is asked about.
					if (error > JITTER_SIGMAS * pred.TimeErrorSec + (selected[0].DurationSeconds.HasValue ? selected[0].DurationSeconds.Value : 0) &&
						!Confirm(string.Format("The event you have selected is {0:0} s from the predicted time, more than {1:0} times the prediction's uncertainty of {2:0.0} s.\r\n\r\nAre you sure you want to report this event?", error, JITTER_SIGMAS, pred.TimeErrorSec)))
						return false;
				}
				// A chord over twice what the asteroid's diameter allows is asked about
				double maximumDuration = pred != null && pred.ShadowSpeedKmPerSec > 0 && pred.AsteroidDiameterKm > 0 ? pred.AsteroidDiameterKm / pred.ShadowSpeedKmPerSec : 0;
				if (maximumDuration > 0)
					foreach (ReportedEvent ev in selected.Where(x => x.DurationSeconds.HasValue && x.DurationSeconds.Value > DURATION_RATIO_TO_CONFIRM * maximumDuration))
						if (!Confirm(string.Format("Event {0} lasts {1:0.0} s, more than twice the predicted maximum of {2:0.0} s. A chord that long would need a very elongated body.\r\n\r\nAre you sure you want to report it?", ev.Number, ev.DurationSeconds.Value, maximumDuration)))
							return false;
				// Doubtful - still reported, but asked about first, naming which of them it is
				List<ReportedEvent> doubtfuls = selected.Where(x => x.Doubtful).ToList();
				if (doubtfuls.Count > 0)
					if (!Confirm(string.Format("{0} been evaluated as Doubtful by TOTA's STE / ARV engine.\r\n\r\nAre you sure you want to report {1} as a Positive?",
						doubtfuls.Count == 1 ? "The event you have selected (" + Numbers(doubtfuls) + ") has" : Numbers(doubtfuls) + " have",
						doubtfuls.Count == 1 ? "it" : "them")))
						return false;
				// Possible reports without asking - acknowledged, so the reviewer knows how it was evaluated
				foreach (ReportedEvent ev in selected.Where(x => x.Possible))
				{
					string message = string.Format("Event {0} has been evaluated as Possible by TOTA's STE / ARV engine: noise makes a drop like it between 1 and 5 times in 100.\r\n\r\nIt will be reported as a Positive.", ev.Number);
					MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
					Acknowledge(message);
				}
			}
			// A warning only; the amendment check still decides.
			WarnIfTheRecordingMissesThePrediction();
			return ConfirmTheAmendment();
		}

		/// <summary>The predicted time at the configuration's permanent site, when it has one</summary>
		private DateTime? PredictedTimeAtSite()
		{
			// Uses the configuration stored in the combo box, so coordinate edits not yet saved
			// don't count; no prediction, the new-configuration item, or a site that isn't
			// permanent give null.
			OccelmntPrediction pred = m_Occultation != null ? m_Occultation.Prediction : null;
			OwEquipmentConfiguration config = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (pred == null || config == null || config == NEW_SET || !config.IsPermanentSite)
				return null;
			return pred.TimeAtSiteUtc(config.Longitude, config.Latitude, config.AltitudeMetres);
		}

		/// <summary>Warns when the recording's times don't overlap the predicted event's - a wrong-recording or wrong-event warning, never a refusal</summary>
		private void WarnIfTheRecordingMissesThePrediction()
		{
			OccelmntPrediction pred = m_Occultation != null ? m_Occultation.Prediction : null;
			if (pred == null || !m_Occultation.RecordingStartUtc.HasValue || !m_Occultation.RecordingEndUtc.HasValue)
				return;
			// A warning only; it needs a prediction and both recording times.
			pred.GetShadowOnEarth(out DateTime shadowStart, out DateTime shadowEnd);
			// Example: a shadow from 10:00:00 to 10:02:00 with a 5 s error allows 15 s either
			// side, so a recording from 10:02:10 still overlaps and gets no warning.
			double tolerance = JITTER_SIGMAS * pred.TimeErrorSec;
			DateTime recordingStart = Corrected(m_Occultation.RecordingStartUtc.Value), recordingEnd = Corrected(m_Occultation.RecordingEndUtc.Value);
			if (recordingEnd >= shadowStart.AddSeconds(-tolerance) && recordingStart <= shadowEnd.AddSeconds(tolerance))
				return;
			DateTime? predictedSite = PredictedTimeAtSite(); // what the site would see
			string warning = string.Format("The recording ({0:HH:mm:ss} to {1:HH:mm:ss} UT) does not cover the predicted time of the event{2} ({3:HH:mm:ss} UT, the shadow on the Earth {4:HH:mm:ss} to {5:HH:mm:ss} UT).\r\n\r\nCheck that this is the right event and the right recording before reporting.",
				recordingStart, recordingEnd, predictedSite != null ? " at your site" : string.Empty, predictedSite != null ? predictedSite.Value : pred.EventTimeUtc, shadowStart, shadowEnd);
			MessageBox.Show(this, warning, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			Acknowledge(warning);
		}

		/// <summary>Asks before amending the earlier report when the result or the reported events have changed</summary>
		private bool ConfirmTheAmendment()
		{
			// Asks only when the status showed the user's own submitted report and the earlier
			// report is known.
			if (!m_AmendExpected || m_PreviousReport == null)
				return true;
			bool before = m_PreviousReport.Positive, after = !IsNegative;
			// A change between Positive and Miss always asks; two Misses need no question.
			if (before != after)
				return Confirm(string.Format("OccRep already has your report of this observation, as a {0}. This report would amend it to a {1}.\r\n\r\nAre you sure?", before ? "Positive" : "Miss", after ? "Positive" : "Miss"));
			if (!after)
				return true;
			// The times as the earlier report gave them, with its own corrections
			bool[] ticks = TotaReportJson.ReportedEventTicks(m_PreviousReport, DTimesAsReportedBy(m_PreviousReport), 10);
			if (ticks == null)
				return true;
			// The earlier ticks name events by index in m_Events, the same objects SelectedEvents
			// returns, so the sets compare by reference.
			List<ReportedEvent> before_ = m_Events.Where((x, i) => i < ticks.Length && ticks[i]).ToList(), after_ = SelectedEvents();
			if (before_.Count == after_.Count && before_.All(after_.Contains))
				return true;
			return Confirm(string.Format("OccRep already has your report of this observation. This report changes it: the earlier one reported {0}, this one reports {1}.\r\n\r\nAre you sure you want to amend it?",
				before_.Count > 0 ? Numbers(before_) : "no event", Numbers(after_)));
		}

		/// <summary>Said Yes to - acknowledged, so the reviewer knows it was asked</summary>
		private bool Confirm(string question)
		{
			// No is the default button, so Enter doesn't agree by accident.
			bool yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			if (yes)
				Acknowledge(question);
			return yes;
		}

		private void Acknowledge(string message)
		{
			// Exact text is the key; a message is kept once however often it is confirmed.
			if (!m_Acknowledged.Contains(message))
				m_Acknowledged.Add(message);
		}

		/// <summary>
		/// "Event 3" for one event; "Events 1, 2 and 4" for several.
		/// </summary>
		private static string Numbers(List<ReportedEvent> events)
		{
			if (events.Count == 1)
				return "Event " + events[0].Number;
			return "Events " + string.Join(", ", events.Take(events.Count - 1).Select(x => x.Number.ToString()).ToArray()) + " and " + events[events.Count - 1].Number;
		}

		public const double TIME_SIGMAS_TO_CONFIRM = 3;

		/// <summary>The drop - of the star's own light - to accept either side of the predicted one</summary>
		public const double DROP_DIFFERENCE_TO_CONFIRM = 0.20;

		/// <summary>
		/// Durations above this multiple of the predicted longest chord need confirmation.
		/// </summary>
		public const double DURATION_RATIO_TO_CONFIRM = 2;

		/// <summary>The ticked events, in event order - empty for a Negative</summary>
		private List<ReportedEvent> SelectedEvents()
		{
			// Empty before the events page exists and for a Negative.
			if (m_LvEvents == null || IsNegative)
				return new List<ReportedEvent>();
			// A single event has no tick box, so every event passing its test counts.
			if (!m_LvEvents.CheckBoxes)
				return m_Events.Where(x => !x.TestFailed).ToList();
			// Star rows are skipped because their tag is a ReportedStar; a double is reported
			// through its event row.
			return m_LvEvents.Items.Cast<ListViewItem>().Where(x => x.Checked && x.Tag is ReportedEvent).Select(x => (ReportedEvent)x.Tag).Where(x => !x.TestFailed).ToList();
		}

		/// <summary>The event's row in the list</summary>
		private ListViewItem EventItem(ReportedEvent ev)
		{
			// The event must be one of m_Events, or First throws.
			return m_LvEvents.Items.Cast<ListViewItem>().First(x => ReferenceEquals(x.Tag, ev));
		}

		/// <summary>Every event TOTA found failed its STE / ARV test - there is nothing to report as a Positive</summary>
		private bool AllEventsFailed
		{
			// False when no event was found; that case gets its own message.
			get { return m_Events.Any() && m_Events.All(x => x.TestFailed); }
		}

		/// <summary>Says, in the line under the tabs, that an event has been excluded for failing its STE / ARV test</summary>
		private string FailedEventsNote()
		{
			// Starts with a space so it can be appended to the hint sentence; empty when nothing
			// failed.
			List<ReportedEvent> failed = m_Events.Where(x => x.TestFailed).ToList();
			if (failed.Count == 0)
				return string.Empty;
			if (failed.Count == 1)
				return string.Format(" Event {0} fails its {1} test and can't be ticked.", failed[0].Number, TestNameOf(failed[0]));
			string numbers = string.Join(", ", failed.Take(failed.Count - 1).Select(x => x.Number.ToString()).ToArray()) + " and " + failed[failed.Count - 1].Number;
			return string.Format(" Events {0} fail their STE / ARV tests and can't be ticked.", numbers);
		}

		/// <summary>STE or ARV, for the event's own wording of the failure</summary>
		private static string TestNameOf(ReportedEvent ev)
		{
			// The verdict's prefix picks the test's name; neither prefix names both tests.
			string verdict = ev.Verdict ?? string.Empty;
			return verdict.StartsWith("ARV") ? "ARV" : verdict.StartsWith("STE") ? "STE" : "STE / ARV";
		}

		/// <summary>
		/// Rewrites the hint under the tabs for the current choice. A Negative gives the
		/// recording's times when known; no events, a single event (failed, double star, or plain)
		/// and several events each get their own wording. Example: three events with two ticked
		/// read "3 events were found ... 2 ticked." followed by any failure and double-star notes.
		/// </summary>
		private void UpdateEventsHint()
		{
			if (IsNegative)
			{
				m_LblEventsHint.Text = m_Occultation != null && m_Occultation.RecordingStart != null && m_Occultation.RecordingEnd != null
					? string.Format("A negative observation: no occultation was seen - the star was recorded from {0} to {1} UT, and the recording is reported as a miss.", m_Occultation.RecordingStart, m_Occultation.RecordingEnd)
					: "A negative observation: no occultation was seen - the recording is reported as a miss (the light curve has no times for its start and end).";
				return;
			}
			if (m_Events.Count == 0)
			{
				m_LblEventsHint.Text = "No event was found in the light curve - there are no times to report; Negative reports the recording as a miss.";
				return;
			}
			if (m_Events.Count == 1)
			{
				m_LblEventsHint.Text = m_Events[0].TestFailed
					? string.Format("The event fails its {0} test - its times can't be reported.", TestNameOf(m_Events[0]))
					: m_Events[0].Stars != null || m_Events[0].DoubleStarNotReported != null ? DoubleStarsNote().Trim() : "The disappearance (D) and reappearance (R) times are reported as shown, with their uncertainties.";
				return;
			}
			int selected = SelectedEvents().Count;
			m_LblEventsHint.Text = string.Format("{0} events were found in the light curve - check that the ticked ones are the events to report, and tick or untick events as needed. {1} ticked.{2}{3}",
				m_Events.Count, selected == 0 ? "None" : selected.ToString(), FailedEventsNote(), DoubleStarsNote());
		}

		/// <summary>Reported as a double star, or fitted as one but reported as a single event - either said, before the report</summary>
		private string DoubleStarsNote()
		{
			// Each note starts with a space so it can follow the tick count; the single-event hint
			// trims it.
			string note = string.Empty;
			List<ReportedEvent> reported = m_Events.Where(x => x.Stars != null && !x.TestFailed).ToList();
			if (reported.Count > 0)
				note += string.Format(" {0} {1} reported as a double star: the two stars' events listed under it, each with its own D and R (Star 2's marked as the second star's).", Numbers(reported), reported.Count == 1 ? "is" : "are");
			foreach (ReportedEvent ev in m_Events.Where(x => x.DoubleStarNotReported != null && !x.TestFailed).ToList())
				note += string.Format(" {0} was fitted as a double star, but {1}: it is reported as one event, with a note on the double star for the reviewer.", m_Events.Count == 1 ? "The event" : "Event " + ev.Number, ev.DoubleStarNotReported);
			return note;
		}

		/// <summary>
		/// On the first page the gates run in order: something to report, ConfirmTheResult,
		/// EnsureAcquisitionDelay, then AskNewOrSubmittedStation; any refusal stays on the page.
		/// The details page must validate and save first. The page is capped at the conditions
		/// page. The status check repeats only when the observation's identity changed.
		/// </summary>
		private void GoNext()
		{
			if (m_Page == PAGE_EVENTS && !IsNegative && SelectedEvents().Count == 0)
			{
				MessageBox.Show(this, m_Events.Count == 0
					? "No event was found in the light curve - there are no times to report. Choose Negative to report the recording as a miss."
					: AllEventsFailed
						? (m_Events.Count == 1 ? "The event fails its STE / ARV test - there are no times to report. Choose Negative to report the recording as a miss." : "Every event found fails its STE / ARV test - there are no times to report. Choose Negative to report the recording as a miss.")
						: "Please tick the events whose times are to be reported, or choose Negative.",
					"Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}
			if (m_Page == PAGE_EVENTS && !ConfirmTheResult())
				return;
			if (m_Page == PAGE_EVENTS && !EnsureAcquisitionDelay())
				return;
			if (m_Page == PAGE_EVENTS && !AskNewOrSubmittedStation())
				return;
			if (m_Page == PAGE_DETAILS)
			{
				if (!ValidateControls() || !SaveDetailsAndConfiguration())
					return;
			}
			m_Page = Math.Min(PAGE_CONDITIONS, m_Page + 1);
			if (m_Page == PAGE_CONDITIONS)
				ShowAutoReviewerNotes();
			ShowPage();
			CheckSubmissionStatus();
			if (m_Page == PAGE_DETAILS)
				AskStationCoordinates(); // the announced station's own coordinates, when the site's differ
		}

		/// <summary>Adds the selected events' reviewer notes to the reviewer comments, keeping what the user typed</summary>
		private void ShowAutoReviewerNotes()
		{
			// The list follows SelectedEvents, so a Negative adds no notes.
			if (m_TbxReviewerComments == null)
				return;
			string typed = TotaReportJson.ObserversReviewerComments(TextOf(m_TbxReviewerComments));
			List<string> notes = SelectedEvents().Where(ev => !string.IsNullOrEmpty(ev.ReviewerNote)).Select(ev => ev.ReviewerNote).ToList();
			string combined = TotaReportJson.WithAutoReviewerNotes(typed, notes);
			if (combined.Length > 0)
				SetText(m_TbxReviewerComments, combined);
			else if (!m_HintShown.Contains(m_TbxReviewerComments) && m_Hints.ContainsKey(m_TbxReviewerComments))
				ShowHint(m_TbxReviewerComments, m_Hints[m_TbxReviewerComments]);
		}

		private void SetText(TextBox box, string text)
		{
			// Blank text leaves the box, and any hint in it, as it was.
			if (string.IsNullOrWhiteSpace(text))
				return;
			m_HintShown.Remove(box);
			box.ForeColor = SystemColors.WindowText;
			box.Text = text.Trim();
		}

		/// <summary>
		/// Moves the region row into the message panel in front of it, then adds the red banner
		/// with its caption, page label and close label. The close label clicks Cancel, so it asks
		/// the same question. The banner is pushed to the back so it docks first and claims the top
		/// strip before the Fill-docked message panel.
		/// </summary>
		private void CreateHeader()
		{
			BackColor = REPORT_RED;
			// The Region row, with its site's name and link
			foreach (Control c in new Control[] { lblRegion, cbxRegion, lblRegionName, llRegionLink, pnlLine })
			{
				pnlMessage.Controls.Add(c);
				c.BringToFront();
			}
			// Red header banner - drag handle, "SUBMIT REPORT" caption, close (X)
			m_PnlHeader = new Panel { Dock = DockStyle.Top, Height = HEADER_HEIGHT, BackColor = REPORT_RED };
			Label lblCaption = new Label { Text = "SUBMIT REPORT", Font = new Font(Font.FontFamily, 11, FontStyle.Bold), ForeColor = Color.White, BackColor = REPORT_RED, AutoSize = true, UseMnemonic = false };
			lblCaption.Location = new Point(12, (HEADER_HEIGHT - lblCaption.PreferredHeight) / 2);
			m_LblHeaderPage = new Label
			{
				Font = new Font(Font.FontFamily, 9), ForeColor = Color.FromArgb(0xF0, 0xE1, 0xE1), BackColor = REPORT_RED,
				AutoSize = false, TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false,
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};
			Label lblClose = new Label
			{
				Text = "✕", Font = new Font(Font.FontFamily, 11, FontStyle.Bold), ForeColor = Color.White, BackColor = REPORT_RED,
				AutoSize = false, Size = new Size(30, HEADER_HEIGHT), TextAlign = ContentAlignment.MiddleCenter,
				Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right
			};
			// Anchored right, so the close label stays in the banner's right corner as the banner
			// is docked to full width.
			lblClose.Location = new Point(m_PnlHeader.Width - lblClose.Width, 0);
			lblClose.MouseEnter += (s, e) => lblClose.BackColor = REPORT_RED_LIGHT;
			lblClose.MouseLeave += (s, e) => lblClose.BackColor = REPORT_RED;
			lblClose.Click += (s, e) => btnCancel.PerformClick();
			m_ToolTip.SetToolTip(lblClose, "Close - the report can be submitted later");
			m_LblHeaderPage.Size = new Size(300, HEADER_HEIGHT);
			m_LblHeaderPage.Location = new Point(lblClose.Left - 8 - m_LblHeaderPage.Width, 0);
			m_PnlHeader.Controls.AddRange(new Control[] { lblCaption, m_LblHeaderPage, lblClose });
			// dragging the red banner moves the (borderless / no-titlebar) window
			foreach (Control dragSurface in new Control[] { m_PnlHeader, lblCaption, m_LblHeaderPage })
				dragSurface.MouseDown += DragWindow;
			Controls.Add(m_PnlHeader);
			m_PnlHeader.SendToBack(); // below the page panels
			CancelButton = btnCancel; // Esc closes the (borderless) window
		}

		private void ShowHeaderPage(bool regionChosen)
		{
			if (m_LblHeaderPage == null)
				return;
			string pageName = m_Page == PAGE_EVENTS ? "Event" : m_Page == PAGE_DETAILS ? "Observer and equipment" : m_Page == PAGE_CONDITIONS ? "Conditions and comments" : "Submission";
			// Example: "Page 2 of 4  ·  Observer and equipment"; before a region is chosen only
			// "Select a region".
			m_LblHeaderPage.Text = regionChosen ? string.Format("Page {0} of {1}  ·  {2}", m_Page, PAGE_SUBMISSION, pageName) : "Select a region";
		}

		/// <summary>Red action button + the wizard section captions, to match the red banner</summary>
		private void StyleAsReport()
		{
			btnOK.FlatStyle = FlatStyle.Flat;
			btnOK.UseVisualStyleBackColor = false;
			btnOK.BackColor = REPORT_RED;
			btnOK.ForeColor = Color.White;
			btnOK.Font = new Font(btnOK.Font, FontStyle.Bold);
			btnOK.FlatAppearance.BorderColor = REPORT_RED_DEEP;
			btnOK.FlatAppearance.MouseOverBackColor = REPORT_RED_LIGHT;
			btnOK.FlatAppearance.MouseDownBackColor = REPORT_RED_DEEP;
			TintCaptions(this);
		}

		/// <summary>
		/// Recursive; the banner is skipped, and only bold labels that aren't links are tinted.
		/// </summary>
		private void TintCaptions(Control root)
		{
			foreach (Control child in root.Controls)
			{
				if (ReferenceEquals(child, m_PnlHeader))
					continue; // the banner has its own palette
				if (child is Label label && !(child is LinkLabel) && label.Font.Bold)
					label.ForeColor = REPORT_RED_DEEP;
				if (child.HasChildren)
					TintCaptions(child);
			}
		}

		private bool IsAustralasia
		{
			get { return cbxRegion.SelectedIndex == REGION_AUSTRALASIA; }
		}

		/// <summary>The North American pathway - IOTA Hub, once it's been set up</summary>
		private bool IsIotaHub
		{
			get { return cbxRegion.SelectedIndex == REGION_NORTH_AMERICA && IotaHub != null; }
		}

		private bool IsDirectRegion
		{
			get { return IsAustralasia || IsIotaHub; }
		}

		/// <summary>The event and detail pages once a region is chosen, otherwise the page explaining how to get direct submission</summary>
		private void ShowPage()
		{
			// Pages show only for a region that is sent directly; any other chosen region shows
			// the notice instead. Next shows on the first two pages when no region is chosen or it
			// is direct, OK on the last two, Previous after the first. The region is locked from
			// the second page on, and the focus goes to Next, OK, or Cancel while sending.
			bool chosen = cbxRegion.SelectedIndex > -1;
			bool direct = chosen && IsDirectRegion;
			m_PnlEvents.Visible = direct && m_Page == PAGE_EVENTS;
			pnlControls.Visible = direct && m_Page == PAGE_DETAILS;
			m_PnlConditions.Visible = direct && m_Page == PAGE_CONDITIONS;
			m_PnlSubmission.Visible = direct && m_Page == PAGE_SUBMISSION;
			bool notice = chosen && !direct;
			m_LblRegionNotice.Visible = notice;
			if (notice)
				m_LblRegionNotice.Text = string.Format("If you would like Bralador to be able to submit reports directly to {0} make a request to them.",
					REGION_SITES[cbxRegion.SelectedIndex]);
			SetRegionLocked(m_Page != PAGE_EVENTS); // the region is kept greyed past the event page
			bool conditions = m_Page == PAGE_CONDITIONS, submission = m_Page == PAGE_SUBMISSION;
			m_BtnNext.Visible = !conditions && !submission && (!chosen || direct);
			btnOK.Visible = (conditions || submission) && direct;
			m_BtnPrevious.Visible = direct && m_Page != PAGE_EVENTS;
			if (m_BtnTimingCorrections != null)
				m_BtnTimingCorrections.Visible = direct && m_Page == PAGE_EVENTS;
			// Shows whether a Miss or a Positive is being reported.
			m_LblResult.Text = IsNegative ? "Reporting a Miss" : "Reporting a Positive";
			m_LblResult.ForeColor = IsNegative ? Color.Red : Color.Green;
			m_LblResult.Visible = direct && (m_Page == PAGE_DETAILS || m_Page == PAGE_CONDITIONS); // the submission page's progress bar takes its place
			UpdateButtons();
			ShowHeaderPage(chosen);
			lblMessage.Text = chosen ? string.Empty : "Please select a region";
			if (!direct) // nothing to submit yet - no button focused, nothing to accidentally press on Enter
				return;
			(m_Page == PAGE_EVENTS ? m_PnlEvents : m_Page == PAGE_DETAILS ? pnlControls : conditions ? m_PnlConditions : m_PnlSubmission).BringToFront();
			ActiveControl = submission ? (Control)btnCancel : conditions ? (Control)btnOK : m_BtnNext;
		}

		/// <summary>Enabled only once a region is chosen, and never while the status is checked or a report is being sent</summary>
		private void UpdateButtons()
		{
			bool chosen = cbxRegion.SelectedIndex > -1;
			// Checking and sending both make the form busy.
			bool busy = m_Checking || m_Sending;
			m_BtnNext.Enabled = chosen && !busy;
			m_BtnPrevious.Enabled = !busy;
			// Also greyed on the submission page, where the report is already going.
			btnOK.Enabled = chosen && !busy && m_CannotSendReason == null && !(m_Page == PAGE_SUBMISSION);
			// While sending, Cancel is greyed only after a cancel has been requested.
			btnCancel.Enabled = !m_Sending || !m_CancelRequested;
		}

		/// <summary>Greyed once a report page is showing - a read-only TextBox carrying the region's name stands in for the combo box</summary>
		private void SetRegionLocked(bool locked)
		{
			m_TbxRegionLocked.Text = cbxRegion.Text;
			m_TbxRegionLocked.Visible = locked;
			cbxRegion.Visible = !locked;
		}

		/// <summary>
		/// btnCancel has DialogResult.Cancel, so clicking it would close the dialog; setting None
		/// keeps the window open. While sending, the first click only requests the cancel, which
		/// the next progress report turns into an OperationCanceledException. Otherwise the user
		/// confirms leaving.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			if (m_Sending)
			{
				DialogResult = DialogResult.None; // stops Cancel's result from closing the window - the sending stops at its next step
				if (!m_CancelRequested)
				{
					m_CancelRequested = true;
					Log("Cancelling - the sending stops at its next step ...");
					ShowProgress("Cancelling ...", m_ProgressBar.Value);
					UpdateButtons(); // the button stays greyed until the sending stops
				}
				return;
			}
			if (MessageBox.Show(this, "You can submit the report later by choosing 'Submit Report' again. Press 'OK' to exit.", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
			{
				DialogResult = DialogResult.Cancel;
				Close();
			}
			else
				DialogResult = DialogResult.None;
		}

		/// <summary>
		/// Refuses while busy or with conditions missing, for a region not sent directly, without
		/// Prepare (or without Client for Australasia), and before the details page has been saved;
		/// then the sending starts.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			if (m_Sending || m_Checking || !ValidateConditions())
				return;
			if (!IsDirectRegion)
			{
				MessageBox.Show(this, "This functionality is not ready yet. Check again later.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (Prepare == null || IsAustralasia && Client == null)
			{
				MessageBox.Show(this, "Sending the report isn't set up in this window.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (m_ChosenConfiguration == null)
				return;
			StartSending(CurrentChoice());
		}

		/// <summary>
		/// Both conditions must be chosen; the first missing one gets the focus.
		/// </summary>
		private bool ValidateConditions()
		{
			if (m_CbxClouds.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select the clouds during the observation.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				m_CbxClouds.Focus();
				return false;
			}
			if (m_CbxStability.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select the star's stability during the observation.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				m_CbxStability.Focus();
				return false;
			}
			return true;
		}

		private void CopyObserverDetails()
		{
			m_Details.Observers = tbxObserver.Text;
			// The observer's name was already trimmed in its box by ValidateControls.
			m_Details.Observer2 = tbxObserver2.Text.Trim();
			m_Details.EtAl = chkEtAl.Checked;
			m_Details.Email = tbxEmail.Text;
		}

		/// <summary>
		/// Turns the new-configuration item into a named configuration first, copies the controls
		/// into the chosen one and makes it current. Region, observer details and the cleared
		/// station are then saved together. Only a successful save marks the details clean and sets
		/// m_ChosenConfiguration, which btnOK_Click needs.
		/// </summary>
		private bool SaveDetailsAndConfiguration()
		{
			OwEquipmentConfiguration configSet = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (configSet == null)
				return false;

			// "< New Configuration >" is first saved as a new configuration
			if (configSet == NEW_SET)
			{
				configSet = AddNewConfiguration();
				if (configSet == null)
					return false;
			}
			// No matter what the combo box has been showing, the reported set is the one
			// the controls hold - and it's what the next report defaults to as well
			CopyControlsTo(configSet);
			m_Details.CurrentConfigurationName = configSet.Name;
			if (cbxConfiguration.SelectedItem != configSet) // keep the combo box on the set the controls display
				cbxConfiguration.SelectedItem = configSet;
			CopyRegion();
			CopyObserverDetails();
			// The station is per report - it must never be remembered
			m_Details.Station = null;

			if (!SaveDetails())
				return false;
			// Only once saved - a failed save leaves the dialog dirty
			SetClean();
			m_ChosenConfiguration = configSet;
			return true;
		}

		/// <summary>
		/// Skipped while sending or without ObservationFor; the North American pathway goes to
		/// CheckIotaHubStatus, and otherwise only Australasia with a Client checks. The
		/// observation's identity decides whether a check is needed, unless forced. A newer check
		/// makes an older answer be ignored through m_CheckSequence.
		/// </summary>
		private void CheckSubmissionStatus(bool force = false)
		{
			if (m_Sending || ObservationFor == null)
				return;
			if (IsIotaHub)
			{
				CheckIotaHubStatus(force);
				return;
			}
			if (!IsAustralasia || Client == null)
				return;
			OccRepObservation observation;
			try
			{
				observation = ObservationFor(CurrentChoice());
			}
			catch (Exception ex)
			{
				observation = null;
				System.Diagnostics.Trace.WriteLine(ex);
			}
			if (observation == null)
			{
				m_CheckedKey = null;
				ShowStatus(null, null, "Not known - the event isn't identified");
				return;
			}
			// The identity joins asteroid number and name, star, observer email, site and event
			// date; any change starts a new check.
			string key = string.Join("|", new[] { observation.AstNo.ToString(), observation.AstName, observation.StarName, observation.ObserverEmail, observation.SiteName, observation.EventDate });
			if (!force && key == m_CheckedKey)
				return;
			m_CheckedKey = key;
			int sequence = ++m_CheckSequence;
			m_Checking = true;
			m_LblStatus.Text = "Checking ...";
			m_LblStatus.ForeColor = SystemColors.GrayText;
			m_LblStatusCount.Text = string.Empty;
			m_Spinner.Shown = true;
			LayoutStatusRow();
			UpdateButtons();
			// Taken into a local so the worker uses the client it started with.
			OccRepClient client = Client;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				OccRepReport latest = null;
				Exception error = null;
				try
				{
					latest = client.Check(observation);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				try
				{
					BeginInvoke(new Action(() =>
					{
						if (sequence != m_CheckSequence) // a newer check has started
							return;
						m_Checking = false;
						ShowStatus(latest, error, null);
						UpdateButtons();
					}));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>
		/// Like the OccRep check, but it needs a connected hub key first, and its identity leaves
		/// the observer email out. A rejected hub key shows as not checked, since the key is
		/// renewed when sending.
		/// </summary>
		private void CheckIotaHubStatus(bool force)
		{
			OccRepObservation observation;
			try
			{
				observation = ObservationFor(CurrentChoice());
			}
			catch (Exception ex)
			{
				observation = null;
				System.Diagnostics.Trace.WriteLine(ex);
			}
			if (observation == null)
			{
				m_CheckedKey = null;
				ShowStatus(null, null, "Not known - the event isn't identified");
				return;
			}
			if (!IotaHub.HasKey)
			{
				m_CheckedKey = null;
				ShowStatus(null, null, "Not checked (not connected to IOTA Hub yet)");
				return;
			}
			// Prefixed so a key from the OccRep pathway never matches.
			string key = "hub|" + string.Join("|", new[] { observation.AstNo.ToString(), observation.AstName, observation.StarName, observation.SiteName, observation.EventDate });
			if (!force && key == m_CheckedKey)
				return;
			m_CheckedKey = key;
			int sequence = ++m_CheckSequence;
			m_Checking = true;
			m_LblStatus.Text = "Checking ...";
			m_LblStatus.ForeColor = SystemColors.GrayText;
			m_LblStatusCount.Text = string.Empty;
			m_Spinner.Shown = true;
			LayoutStatusRow();
			UpdateButtons();
			IotaHubClient client = IotaHub.CheckingClient();
			IotaHubReport identity = HubIdentityOf(observation);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				IotaHubCheck check = null;
				Exception error = null;
				try
				{
					check = client.CheckObservation(identity);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				try
				{
					BeginInvoke(new Action(() =>
					{
						if (sequence != m_CheckSequence) // a newer check has started
							return;
						m_Checking = false;
						IotaHubException hubError = error as IotaHubException;
						if (hubError != null && hubError.IsHubKeyRejected)
							ShowStatus(null, null, "Not checked (the IOTA Hub key is renewed when the report is sent)");
						else
							ShowStatus(error == null ? AsOccRepStatus(check) : null, error, null);
						UpdateButtons();
					}));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>The observation as IOTA Hub identifies it - the star's catalogue and number, the date as yyyy-MM-dd</summary>
		private static IotaHubReport HubIdentityOf(OccRepObservation observation)
		{
			string star = (observation.StarName ?? string.Empty).Trim();
			int space = star.IndexOf(' ');
			string date = observation.EventDate ?? string.Empty;
			if (date.Length == 8)
				date = date.Substring(0, 4) + "-" + date.Substring(4, 2) + "-" + date.Substring(6, 2);
			return new IotaHubReport
			{
				AsteroidNumber = observation.AstNo.HasValue ? observation.AstNo.Value.ToString(CultureInfo.InvariantCulture) : null,
				AsteroidName = observation.AstName,
				StarCatalogue = space > 0 ? star.Substring(0, space) : null,
				StarNumber = space > 0 ? star.Substring(space + 1).Trim() : star,
				EventDate = date,
				Station = string.IsNullOrWhiteSpace(observation.SiteName) ? null : observation.SiteName
			};
		}

		/// <summary>IOTA Hub's check told in OccRep's statuses</summary>
		private static OccRepReport AsOccRepStatus(IotaHubCheck check)
		{
			if (check == null || !check.IsYours)
				return new OccRepReport { Status = "None", Yours = true };
			IotaHubObservation observation = check.Observation;
			string status = observation.IsLocked ? "InReview" : observation.IsSubmitted ? (observation.Status == "amended" ? "Amended" : "Submitted") : "Draft";
			return new OccRepReport { Id = observation.Id, Status = status, Yours = true, SubmittedUtc = observation.SubmittedAt, ViewUrl = observation.WebUrl };
		}

		/// <summary>
		/// Resets the amendment and refusal flags, keeps m_LastCheck only for a successful check,
		/// and sets the status text and colour. The user's own Submitted or Amended report expects
		/// an amendment; Processed, or anything by another observer other than None, forbids
		/// sending. Two or more of the user's reports show a count, and OK reads Amend Report or
		/// Submit Report.
		/// </summary>
		private void ShowStatus(OccRepReport latest, Exception error, string unknown)
		{
			m_Spinner.Shown = false;
			m_AmendExpected = false;
			m_CannotSendReason = null;
			m_LastCheck = unknown == null && error == null ? latest : null;
			string text;
			string count = string.Empty;
			Color colour = SystemColors.ControlText;
			if (unknown != null)
			{
				text = unknown;
				colour = SystemColors.GrayText;
			}
			else if (error != null)
			{
				text = "Could not be checked - " + error.Message;
				colour = SystemColors.GrayText;
			}
			else if (latest == null)
			{
				text = "Not known";
				colour = SystemColors.GrayText;
			}
			else
			{
				DateTime? submitted = latest.SubmittedTimeUtc;
				string on = submitted.HasValue ? " on " + submitted.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : string.Empty;
				bool yours = latest.IsYours;
				if (latest.HasStatus("None"))
				{
					text = "Not submitted";
					colour = STATUS_GREEN;
				}
				else if (latest.HasStatus("Draft"))
				{
					text = yours ? "Not submitted (an unfinished upload will be completed)" : "Started by another observer";
					colour = yours ? STATUS_GREEN : SystemColors.GrayText;
				}
				else if (latest.HasStatus("Submitted") || latest.HasStatus("Amended"))
				{
					text = (yours ? "Submitted" : "Submitted by another observer") + on;
					colour = SystemColors.GrayText;
				}
				else if (latest.HasStatus("Processed"))
				{
					text = "Processed" + (yours ? string.Empty : " (reported by another observer)");
					colour = STATUS_RED;
				}
				else if (latest.HasStatus("InReview") || latest.HasStatus("InProcess"))
				{
					text = "In review";
					colour = STATUS_ORANGE;
				}
				else
					text = latest.Status ?? "Not known";

				if (latest.YourReports.HasValue && latest.YourReports.Value >= 2)
					count = latest.YourReports.Value + " submitted reports";
				m_AmendExpected = yours && (latest.HasStatus("Submitted") || latest.HasStatus("Amended"));
				if (latest.HasStatus("Processed"))
					m_CannotSendReason = "The observation has been processed - it can't be changed.";
				else if (!yours && !latest.HasStatus("None"))
					m_CannotSendReason = "The observation was reported by another observer.";
			}
			m_LblStatus.Text = text;
			m_LblStatus.ForeColor = colour;
			m_LblStatusCount.Text = count;
			LayoutStatusRow();
			m_ToolTip.SetToolTip(m_LblStatus, m_CannotSendReason);
			btnOK.Text = m_AmendExpected ? "Amend Report" : "Submit Report";
		}

		/// <summary>Lays out the status, the spinner and the report count in a row, with the OWC row below</summary>
		private void LayoutStatusRow()
		{
			m_LblStatus.Left = m_LblStatusCaption.Right + 6;
			// At least 60 px wide, so a long status wraps instead of running off the page.
			m_LblStatus.MaximumSize = new Size(Math.Max(60, btnCancel.Right - pnlControls.Left - m_LblStatus.Left), 0);
			int x = m_LblStatus.Right + 8;
			if (m_Spinner.Shown)
			{
				m_Spinner.Location = new Point(x, m_LblStatus.Top - 2);
				x += m_Spinner.Width + 8;
			}
			m_LblStatusCount.Left = x + 4;
			if (m_LblOwcCaption != null)
			{
				// The OWC row moves down when the status wraps onto more lines.
				m_LblOwcCaption.Top = Math.Max(m_LblStatusCaption.Bottom + 4, m_LblStatus.Bottom + 2);
				m_LblOwcStatus.Location = new Point(m_LblOwcCaption.Right + 6, m_LblOwcCaption.Top);
				m_ChkOwcSubmit.Location = new Point(m_LblOwcStatus.Right + 10, m_LblOwcCaption.Top - 2);
			}
		}

		/// <summary>The result reported on the station in OccultWatcher Cloud, and the offer to report this one there</summary>
		private void UpdateOwcReportRow()
		{
			if (m_LblOwcStatus == null || m_TabsResult == null)
				return;
			bool negative = m_TabsResult.SelectedTab == m_TabNegative;
			OwcMyStation station = MyStationNamed(StationName);
			string text;
			Color colour = SystemColors.GrayText;
			bool offered = false;
			bool tickedAtFirst = false;
			int code = 0;
			// Each branch checks one condition in order: no OWC event, no OWC reporting, no
			// matching station, else the station's reported result.
			if (m_Occultation == null || string.IsNullOrEmpty(m_Occultation.OwcEventId))
				text = "the event isn't an OWC event";
			else if (ReportToOwc == null)
				text = "-";
			else if (station == null)
				text = m_OwcLookingUp ? "checking..." : m_MyStations.Length == 0 ? "no station announced on the event" : "not one of your announced stations";
			else
			{
				code = OccultWatcherCloud.ReportCodeOf(station.Report);
				switch (code)
				{
					case 4:
						text = "Positive";
						colour = STATUS_GREEN;
						break;
					case 1:
						text = "Miss";
						colour = STATUS_RED;
						break;
					case 2:
						text = "Clouded out";
						break;
					case 3:
						text = "Failed to observe";
						break;
					case 5:
						text = "Not observed";
						break;
					case 6:
						text = "Not reduced yet";
						break;
					default:
						text = "Not reported";
						break;
				}
				// Offered only when OWC holds a different result from this one.
				bool sameResult = code == 4 && !negative || code == 1 && negative;
				offered = !sameResult;
				tickedAtFirst = code == 0 || code == 6; // nothing reported there yet
			}
			m_LblOwcStatus.Text = text;
			m_LblOwcStatus.ForeColor = colour;
			m_OwcSubmitOffered = offered;
			m_ChkOwcSubmit.Visible = offered;
			m_ChkOwcSubmit.Text = negative ? "Submit Negative" : "Submit Positive";
			// Null when not offered, so the tick state resets whenever the offer goes away and
			// comes back.
			string key = offered ? string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}", station.StationNo, code, negative) : null;
			if (key != m_OwcRowKey) // the user's own tick stands while the row stays the same
			{
				m_OwcRowKey = key;
				m_ChkOwcSubmit.Checked = offered && tickedAtFirst;
			}
			LayoutStatusRow();
		}

		/// <summary>
		/// Moves to the submission page, then calls Prepare on the UI thread; a failure goes back
		/// with the sending off. The files go to IOTA Hub or OccRep. The OccRep upload runs on a
		/// thread-pool thread, and SendingDone handles its result back on the UI thread.
		/// </summary>
		private void StartSending(ReportChoice choice)
		{
			m_TbxLog.Clear();
			m_Page = PAGE_SUBMISSION;
			ShowPage();
			choice.Log = Log;
			m_Sending = true;
			m_CancelRequested = false;
			SetSending(true);
			ShowProgress("Preparing the report's files ...", 2);
			Log("Preparing the report's files ...");
			m_Details.Station = choice.Station;
			PreparedReport prepared;
			try
			{
				prepared = Prepare(choice);
			}
			catch (Exception ex)
			{
				prepared = null;
				Log("The report could not be prepared: " + ex.Message);
				MessageBox.Show(this, "The report could not be prepared: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			if (prepared == null)
			{
				Log("Not sent. Press << Previous to go back.");
				m_Sending = false;
				SetSending(false);
				return;
			}
			Log(string.Format("The report's files are ready: {0}; the observation: {1} {2} / {3}, {4}, site '{5}', {6}",
				prepared.ZipPath, prepared.Observation.AstNo, prepared.Observation.AstName, prepared.Observation.StarName,
				prepared.Observation.ObserverEmail, prepared.Observation.SiteName, prepared.Observation.EventDate));
			if (IsIotaHub)
			{
				SendToIotaHub(choice, prepared);
				return;
			}
			ShowProgress("Sending the report to OccRep ...", 8);
			Log("Sending the report to OccRep ...");
			bool amendExpected = m_AmendExpected;
			OccRepClient client = Client;
			// A status check that already expected an amendment skips the question; otherwise the
			// worker waits on Invoke while the UI thread asks the user.
			Func<OccRepReport, bool> confirmAmend = latest => amendExpected || (bool)Invoke(new Func<bool>(() => ConfirmAmendment(latest)));
			Action<string, int> progress = (message, percent) =>
			{
				// Throwing here is how a cancel takes effect: the client stops at its next
				// progress report.
				if (m_CancelRequested)
					throw new OperationCanceledException("Cancelled by the user.");
				try
				{
					BeginInvoke(new Action(() =>
					{
						ShowProgress(message, percent);
						Log(message);
					}));
				}
				catch (InvalidOperationException) { /* the window is closing */ }
			};
			ThreadPool.QueueUserWorkItem(_ =>
			{
				OccRepSubmitResult result = null;
				Exception error = null;
				try
				{
					result = client.SubmitReport(prepared.Observation, prepared.ZipPath, confirmAmend, prepared.UploadName, progress);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				try
				{
					BeginInvoke(new Action(() => SendingDone(choice, prepared, result, error)));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>
		/// Reads the prepared folder into an IOTA Hub report and logs each file; a read failure
		/// ends the sending. The client from the session gets the cancel check and a logger; a null
		/// client counts as cancelled.
		/// </summary>
		private void SendToIotaHub(ReportChoice choice, PreparedReport prepared)
		{
			IotaHubReport report;
			try
			{
				report = IotaHubReport.FromBundleFolder(prepared.Folder, Path.GetFileNameWithoutExtension(prepared.ZipPath));
				prepared.HubReport = report;
				foreach (IotaHubFile file in report.Files)
					Log(string.Format("IOTA Hub {0}: {1}", file.Slot, file.UploadName));
			}
			catch (Exception ex)
			{
				Log("The report's files could not be read: " + ex.Message);
				MessageBox.Show(this, "The report's files could not be read: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				m_Sending = false;
				SetSending(false);
				return;
			}
			ShowProgress("Sending the report to IOTA Hub ...", 8);
			Log("Sending the report to IOTA Hub ...");
			bool amendExpected = m_AmendExpected;
			IotaHubSession session = IotaHub;
			Func<IotaHubObservation, bool> confirmAmend = existing => amendExpected || (bool)Invoke(new Func<bool>(() => ConfirmHubAmendment(existing)));
			Action<string> say = message =>
			{
				try
				{
					BeginInvoke(new Action(() => Log(message)));
				}
				catch (InvalidOperationException) { /* the window is closing */ }
			};
			Action<string, int> progress = (message, percent) =>
			{
				if (m_CancelRequested)
					throw new OperationCanceledException("Cancelled by the user.");
				try
				{
					BeginInvoke(new Action(() =>
					{
						ShowProgress(message, percent);
						Log(message);
					}));
				}
				catch (InvalidOperationException) { /* the window is closing */ }
			};
			ThreadPool.QueueUserWorkItem(_ =>
			{
				IotaHubSubmitResult result = null;
				Exception error = null;
				try
				{
					// Created on the worker thread, with the cancel flag read afresh each time it
					// is asked.
					IotaHubClient client = session.SendingClient(() => m_CancelRequested, say);
					if (client == null)
						throw new OperationCanceledException("Cancelled by the user.");
					result = client.SubmitReport(report, confirmAmend, progress);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				try
				{
					BeginInvoke(new Action(() => IotaHubSendingDone(choice, prepared, result, error)));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>
		/// Asks whether to amend the user's earlier hub report; No is the default, and a Yes is
		/// acknowledged.
		/// </summary>
		private bool ConfirmHubAmendment(IotaHubObservation existing)
		{
			DateTime? submitted = existing.SubmittedUtc;
			string on = submitted.HasValue ? string.Format(CultureInfo.InvariantCulture, " on {0:dd MMM yyyy}", submitted.Value) : string.Empty;
			string question = string.Format("You reported this observation to IOTA Hub{0}.\r\n\r\nSend this report as an amendment of it?", on);
			bool yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			if (yes)
				Acknowledge(question);
			return yes;
		}

		/// <summary>
		/// Back on the UI thread after the hub upload. A cancel returns to the conditions page and
		/// forces a new status check. An error is reported with any retry wait rounded up to whole
		/// minutes, at least 1: 90 s gives 2 minutes. Submitted, Amended and DraftLeft all keep the
		/// files, but only Submitted and Amended close the form. Declined is silent.
		/// </summary>
		private void IotaHubSendingDone(ReportChoice choice, PreparedReport prepared, IotaHubSubmitResult result, Exception error)
		{
			m_Sending = false;
			if (error is OperationCanceledException)
			{
				SetSending(false);
				Log("Cancelled - the report was not submitted.");
				m_Page = PAGE_CONDITIONS;
				ShowPage();
				CheckSubmissionStatus(true);
				return;
			}
			if (error != null)
			{
				SetSending(false);
				string reason = error.Message;
				IotaHubException hubError = error as IotaHubException;
				if (hubError != null && hubError.RetryAfter.HasValue)
					reason += string.Format(" IOTA Hub asks to try again in {0:0} minute(s).", Math.Max(1, Math.Ceiling(hubError.RetryAfter.Value.TotalMinutes)));
				Log("The report could not be sent to IOTA Hub: " + reason);
				MessageBox.Show(this, "The report could not be sent to IOTA Hub:\r\n\r\n" + reason, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			Log(result.Message);
			IotaHubObservation observation = result.Observation;
			if (result.Outcome == IotaHubOutcome.Submitted || result.Outcome == IotaHubOutcome.Amended || result.Outcome == IotaHubOutcome.DraftLeft)
				KeepSubmittedFiles(prepared);
			if (result.Outcome == IotaHubOutcome.Submitted || result.Outcome == IotaHubOutcome.Amended)
			{
				bool amended = result.Outcome == IotaHubOutcome.Amended;
				ShowProgress(amended ? "Amended." : "Submitted.", 100);
				// The hub's result is recast in the shape the OccRep pathway sets, with the
				// submission number one more than the amendment count.
				SubmitResult = new OccRepSubmitResult
				{
					Outcome = OccRepOutcome.Submitted,
					Message = result.Message,
					Report = new OccRepReport
					{
						Id = observation.Id,
						Status = amended ? "Amended" : "Submitted",
						SubmissionNo = observation.AmendmentCount + 1,
						SubmittedUtc = observation.SubmittedAt,
						ViewUrl = observation.WebUrl
					}
				};
				SubmittedRegion = "NorthAmerica";
				SubmittedObservation = prepared.Observation;
				SubmittedStation = choice.StationInfo;
				Configuration = choice.Configuration;
				// Reports to OWC only when asked, with a matching station and an OWC event.
				if (choice.SubmitToOwc && choice.StationInfo != null && ReportToOwc != null && m_Occultation != null && !string.IsNullOrEmpty(m_Occultation.OwcEventId))
				{
					SendToOwcThenClose(choice);
					return;
				}
				DialogResult = DialogResult.OK;
				Close();
				return;
			}
			SetSending(false);
			// A draft left on the hub can be opened there, but only for a web address
			// IotaHubClient accepts.
			if (result.Outcome == IotaHubOutcome.DraftLeft && observation != null && IotaHubClient.IsWebUrl(observation.WebUrl))
			{
				if (MessageBox.Show(this, result.Message + "\r\n\r\nOpen the draft on IOTA Hub?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
				{
					try
					{
						System.Diagnostics.Process.Start(observation.WebUrl);
					}
					catch (Exception ex)
					{
						System.Diagnostics.Trace.WriteLine(ex);
					}
				}
			}
			else if (result.Outcome != IotaHubOutcome.Declined)
				MessageBox.Show(this, result.Message + "\r\n\r\nThe report was not sent.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			CheckSubmissionStatus(true);
		}

		/// <summary>
		/// Asks whether to amend the user's unprocessed OccRep report, naming its date and
		/// submission number when known; No is the default.
		/// </summary>
		private bool ConfirmAmendment(OccRepReport latest)
		{
			DateTime? submitted = latest.SubmittedTimeUtc;
			string on = submitted.HasValue ? string.Format(CultureInfo.InvariantCulture, " on {0:dd MMM yyyy}", submitted.Value) : string.Empty;
			string submission = latest.SubmissionNo.HasValue ? string.Format(" (submission {0})", latest.SubmissionNo.Value) : string.Empty;
			string question = string.Format("You reported this observation{0}{1}, and it hasn't been processed yet.\r\n\r\nSend this report as an amendment of it?", on, submission);
			bool yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			if (yes)
				Acknowledge(question);
			return yes;
		}

		/// <summary>
		/// Back on the UI thread after the OccRep upload: cancel, error, success and decline are
		/// handled as in IotaHubSendingDone, but only Submitted keeps the files and closes.
		/// </summary>
		private void SendingDone(ReportChoice choice, PreparedReport prepared, OccRepSubmitResult result, Exception error)
		{
			m_Sending = false;
			if (error is OperationCanceledException)
			{
				SetSending(false);
				Log("Cancelled - the report was not sent.");
				m_Page = PAGE_CONDITIONS;
				ShowPage();
				CheckSubmissionStatus(true);
				return;
			}
			if (error != null)
			{
				SetSending(false);
				OccRepException occRepError = error as OccRepException;
				string reason = error.Message;
				if (occRepError != null && occRepError.RetryAfter.HasValue)
					reason += string.Format(" OccRep asks to try again in {0:0} minute(s).", Math.Max(1, Math.Ceiling(occRepError.RetryAfter.Value.TotalMinutes)));
				Log("The report could not be sent to OccRep: " + reason);
				MessageBox.Show(this, "The report could not be sent to OccRep:\r\n\r\n" + reason + "\r\n\r\nGo back with '<< Previous' and press '" + btnOK.Text + "' to try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			Log(result.Message);
			if (result.Outcome == OccRepOutcome.Submitted)
			{
				ShowProgress("Submitted.", 100);
				KeepSubmittedFiles(prepared);
				SubmitResult = result;
				SubmittedRegion = "Australasia";
				SubmittedObservation = prepared.Observation;
				SubmittedStation = choice.StationInfo;
				Configuration = choice.Configuration;
				if (choice.SubmitToOwc && choice.StationInfo != null && ReportToOwc != null && m_Occultation != null && !string.IsNullOrEmpty(m_Occultation.OwcEventId))
				{
					SendToOwcThenClose(choice);
					return;
				}
				DialogResult = DialogResult.OK;
				Close();
				return;
			}
			SetSending(false);
			if (result.Outcome != OccRepOutcome.Declined)
				MessageBox.Show(this, result.Message + "\r\n\r\nThe report was not sent.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			CheckSubmissionStatus(true);
		}

		/// <summary>Saves the sent files beside the light curve, when the user wants them kept</summary>
		private void KeepSubmittedFiles(PreparedReport prepared)
		{
			// Files are kept only when the host's delegate says so.
			if (SaveSubmittedFiles == null || !SaveSubmittedFiles())
				return;
			try
			{
				Log("Submitted files saved in " + SubmittedReportFiles.Save(prepared.LcPath, prepared.SentFiles(), DateTime.Now));
			}
			catch (Exception ex)
			{
				// A failure is reported as a warning; the report has already been sent.
				System.Diagnostics.Trace.WriteLine(ex);
				Log("The submitted files could not be saved beside the light curve: " + ex.Message);
				MessageBox.Show(this, "The report was sent, but its files could not be saved beside the light curve:\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>Reports the result on the station in OccultWatcher Cloud, then closes the window whatever the outcome</summary>
		private void SendToOwcThenClose(ReportChoice choice)
		{
			// The longest duration among the chosen events, e.g. 2.4 s and 3.1 s give 3.1 s; a
			// Negative sends none.
			double? duration = null;
			if (!choice.Negative && choice.EventNumbers != null)
			{
				double[] durations = m_Events.Where(ev => choice.EventNumbers.Contains(ev.Number) && ev.DurationSeconds.HasValue).Select(ev => ev.DurationSeconds.Value).ToArray();
				if (durations.Length != 0)
					duration = durations.Max();
			}
			OwcObservationReport report = new OwcObservationReport
			{
				EventId = m_Occultation.OwcEventId,
				StationNo = choice.StationInfo.StationNo,
				Positive = !choice.Negative,
				DurationSeconds = duration
			};
			string what = report.Positive ? (duration.HasValue ? string.Format(CultureInfo.InvariantCulture, "Positive ({0:0.00} s)", duration.Value) : "Positive") : "Miss";
			// Set again so the form can't close while OWC is being told; cleared just before the
			// final Close.
			m_Sending = true;
			ShowProgress("Reporting to OccultWatcher Cloud ...", 100);
			Log(string.Format("Reporting the result to OccultWatcher Cloud: {0} on station {1} {2} ...", what, report.StationNo, choice.StationInfo.Name));
			Func<OwcObservationReport, string> reportToOwc = ReportToOwc;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				string error;
				try
				{
					error = reportToOwc(report);
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				try
				{
					BeginInvoke(new Action(() =>
					{
						m_Sending = false;
						if (error == null)
						{
							// Records the new result on the station locally once OWC has taken it.
							choice.StationInfo.Report = OccultWatcherCloud.ReportStringOf(report);
							Log("OccultWatcher Cloud: reported as " + what + ".");
						}
						else
						{
							Log("OccultWatcher Cloud didn't take the report: " + error);
							MessageBox.Show(this, "The report was submitted to OccRep, but OccultWatcher Cloud didn't take the result:\r\n\r\n" + error + "\r\n\r\nYou can report it on the event's page in OccultWatcher Cloud.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						DialogResult = DialogResult.OK;
						Close();
					}));
				}
				catch (InvalidOperationException) { /* the window closed first */ }
			});
		}

		/// <summary>
		/// Greys the conditions page, shows the progress row and wait cursor, resets the bar when
		/// sending ends, and refreshes the buttons.
		/// </summary>
		private void SetSending(bool sending)
		{
			m_PnlConditions.Enabled = !sending;
			m_ProgressBar.Visible = sending;
			m_LblProgress.Visible = sending;
			if (!sending)
				m_ProgressBar.Value = 0;
			UseWaitCursor = sending;
			UpdateButtons();
		}

		private void ShowProgress(string message, int percent)
		{
			m_LblProgress.Text = message ?? string.Empty;
			// Clamped to the bar's 0..100 range: 120 shows as 100.
			m_ProgressBar.Value = Math.Max(m_ProgressBar.Minimum, Math.Min(m_ProgressBar.Maximum, percent));
		}

		/// <summary>Creates a new configuration set from the controls - null if cancelled</summary>
		private OwEquipmentConfiguration AddNewConfiguration()
		{
			using (frmSaveConfigAs dlg = new frmSaveConfigAs(frmSaveConfigAs.DialogType.ConfigurationNew,
				m_Details.Configurations.Select(x => x.Name)))
			{
				if (dlg.ShowDialog(this) != DialogResult.OK)
					return null;
				OwEquipmentConfiguration newConfig = new OwEquipmentConfiguration { Name = dlg.tbxName.Text, Magnification = -1 };
				m_Details.Configurations.Add(newConfig);
				// Inserted before the new-configuration item, which stays last.
				cbxConfiguration.Items.Insert(cbxConfiguration.Items.Count - 1, newConfig);
				return newConfig;
			}
		}

		/// <summary>
		/// Filled by a successful ValidateConfiguration and read by CopyControlsTo, so a copy must
		/// follow validation.
		/// </summary>
		private double m_Aperture;
		private double m_Latitude;
		private double m_Longitude;
		private int m_Altitude;

		/// <summary>
		/// Stores the combo boxes' item indices, so each index's meaning is set by the designer's
		/// item order.
		/// </summary>
		private void CopyControlsTo(OwEquipmentConfiguration config)
		{
			config.Aperture = m_Aperture;
			config.ApertureUnit = cbxCmIn.SelectedIndex;
			config.Method = METHOD_VIDEO;
			config.Camera = cbxCamera.SelectedIndex;
			config.TimingDevice = cbxTimingDevice.SelectedIndex;
			config.TelescopeType = cbxTelescopeType.SelectedIndex;
			config.Timing = cbxTiming.SelectedIndex;
			config.IsPermanentSite = cbxPermanent.Checked;
			config.Longitude = m_Longitude;
			config.Latitude = m_Latitude;
			config.Altitude = m_Altitude;
			config.AltitudeUnit = cbxMFt.SelectedIndex;
			config.Datum = cbxAltType.SelectedIndex;
			config.NearestTown = tbxNearestCity.Text;
		}

		private bool SaveDetails()
		{
			// A failed write is reported; the caller decides whether to go on.
			if (!OwReportingConfig.Write(m_Details))
			{
				MessageBox.Show(this, "The observer details and configurations could not be saved.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Region, observer name and email must be filled, in that order, and a configuration
		/// chosen; name and email are trimmed in their boxes. Then the configuration is validated.
		/// </summary>
		private bool ValidateControls()
		{
			if (cbxRegion.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please choose your region and the coordinator you are reporting your observations to.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxRegion.Select();
				cbxRegion.Focus();
				return false;
			}
			tbxObserver.Text = tbxObserver.Text.Trim();
			if (string.IsNullOrEmpty(tbxObserver.Text))
			{
				MessageBox.Show(this, "Please enter your name for the report", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				tbxObserver.Select();
				tbxObserver.Focus();
				return false;
			}
			tbxEmail.Text = tbxEmail.Text.Trim();
			if (string.IsNullOrEmpty(tbxEmail.Text))
			{
				MessageBox.Show(this, "Please enter your email for the report", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				tbxEmail.Select();
				tbxEmail.Focus();
				return false;
			}
			if (cbxConfiguration.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select your observing configuration", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxConfiguration.Select();
				cbxConfiguration.Focus();
				return false;
			}

			return ValidateConfiguration();
		}

		/// <summary>
		/// Checks the equipment fields in order and parses them into m_Aperture, m_Longitude,
		/// m_Latitude and m_Altitude. Aperture and altitude are parsed in the current culture. A
		/// site that isn't permanent gets zero coordinates; a permanent one needs both angles,
		/// altitude, units, datum and nearest city.
		/// </summary>
		private bool ValidateConfiguration()
		{
			if (cbxTelescopeType.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select your telescope type", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxTelescopeType.Select();
				cbxTelescopeType.Focus();
				return false;
			}
			tbxAperture.Text = tbxAperture.Text.Trim();
			if (string.IsNullOrEmpty(tbxAperture.Text))
			{
				MessageBox.Show(this, "Please select your telescope aperture", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				tbxAperture.Select();
				tbxAperture.Focus();
				return false;
			}

			if (!double.TryParse(tbxAperture.Text, out m_Aperture))
			{
				MessageBox.Show(this, "Please enter a valid number for you telescope aperture", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				tbxAperture.Select();
				tbxAperture.Focus();
				return false;
			}
			if (cbxCmIn.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select the aperture units", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxCmIn.Select();
				cbxCmIn.Focus();
				return false;
			}
			if (cbxTiming.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select the timing method", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxTiming.Select();
				cbxTiming.Focus();
				return false;
			}
			if (cbxCamera.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please select your camera", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				cbxCamera.Select();
				cbxCamera.Focus();
				return false;
			}

			if (!cbxPermanent.Checked)
			{
				m_Latitude = 0;
				m_Longitude = 0;
				m_Altitude = 0;
			}
			else
			{
				if (!AngleToDouble(tbxLong.Text, out m_Longitude))
				{
					MessageBox.Show(this, "Please enter the site longitude in format DD MM SS.xx", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					tbxLong.Select();
					tbxLong.Focus();
					return false;
				}

				if (cbxEW.SelectedIndex == 1)
					m_Longitude = -m_Longitude;

				if (!AngleToDouble(tbxLat.Text, out m_Latitude))
				{
					MessageBox.Show(this, "Please enter the site latitude in format DD MM SS.xx", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					tbxLat.Select();
					tbxLat.Focus();
					return false;
				}

				if (cbNS.SelectedIndex == 1)
					m_Latitude = -m_Latitude;

				double altitude;
				if (!double.TryParse(tbxAltitude.Text, out altitude))
				{
					MessageBox.Show(this, "Please the site altitude as an integer number", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					tbxAltitude.Select();
					tbxAltitude.Focus();
					return false;
				}
				// Truncated to whole units and written back: "123.7" becomes 123.
				m_Altitude = (int)altitude;
				tbxAltitude.Text = m_Altitude.ToString();
				if (cbxMFt.SelectedIndex == -1)
				{
					MessageBox.Show(this, "Please select the altitude units", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					cbxMFt.Select();
					cbxMFt.Focus();
					return false;
				}
				if (cbxAltType.SelectedIndex == -1)
				{
					MessageBox.Show(this, "Please select the altitude system", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					cbxAltType.Select();
					cbxAltType.Focus();
					return false;
				}
				if (string.IsNullOrEmpty(tbxNearestCity.Text))
				{
					MessageBox.Show(this, "Please enter the nearest city or town", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					tbxNearestCity.Select();
					tbxNearestCity.Focus();
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads "degrees minutes seconds"; '-' and '+' become separators, so the sign is dropped
		/// and the hemisphere comes from the E/W or N/S box. Degrees and minutes must be integers,
		/// seconds may have decimals, and parts beyond three are ignored. Example: "151 12 30.5"
		/// gives 151 + 12/60 + 30.5/3600, about 151.208472; an empty string gives false.
		/// </summary>
		internal static bool AngleToDouble(string angle, out double dblValue)
		{
			string[] parts = angle.Replace('-', ' ').Replace('+', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			dblValue = 0;
			if (parts.Length == 0)
				return false;

			int intValue;
			if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
				return false;

			dblValue += intValue;

			if (parts.Length > 1)
			{
				if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
					return false;
				dblValue += intValue / 60.0;
			}
			if (parts.Length > 2)
			{
				double dblVal;
				if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dblVal))
					return false;
				dblValue += dblVal / 3600;
			}

			return true;
		}

		/// <summary>
		/// Rounds the absolute value to 0.01 arc-second, then splits it into degrees, minutes and
		/// seconds. Example: 151.208472 gives "151 12 30.50". Math.Max keeps a tiny negative from
		/// floating-point rounding out of the seconds.
		/// </summary>
		internal static string DoubleToAngle(double angle)
		{
			double dblVal = Math.Round(Math.Abs(angle) * 3600 * 100) / 360000;
			int deg = (int) dblVal;
			double minD = (dblVal - deg) * 60;
			double min = (int)minD;
			double sec = Math.Max(0, (minD - min) * 60);
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", deg, min.ToString("00", CultureInfo.InvariantCulture), sec.ToString("00.00", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Loads a configuration into the controls; the new-configuration item leaves the aperture
		/// blank. Loading fires the change handlers that mark the details unsaved, so SetClean runs
		/// afterwards. No selection greys the equipment panels.
		/// </summary>
		private void cbxConfiguration_SelectedIndexChanged(object sender, EventArgs e)
		{
			OwEquipmentConfiguration config = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (config != null)
			{
				pnlCfgDetail.Enabled = true;
				cbxPermanent.Enabled = true;
				pnlCoordinates.Enabled = true;
				cbxTelescopeType.SelectedIndex = config.TelescopeType;
				tbxAperture.Text = config == NEW_SET ? string.Empty : config.Aperture.ToString("##0.0");
				cbxCmIn.SelectedIndex = config.ApertureUnit;
				cbxTiming.SelectedIndex = config.Timing;
				cbxCamera.SelectedIndex = config.Camera;
				cbxTimingDevice.SelectedIndex = config.TimingDevice;
				cbxPermanent.Checked = config.IsPermanentSite;
				if (config.IsPermanentSite)
				{
					tbxLong.Text = DoubleToAngle(config.Longitude);
					tbxLat.Text = DoubleToAngle(config.Latitude);
					cbxEW.SelectedIndex = (config.Longitude > 0) ? 0 : 1;
					cbNS.SelectedIndex = (config.Latitude > 0) ? 0 : 1;
					cbxMFt.SelectedIndex = config.AltitudeUnit;
					cbxAltType.SelectedIndex = config.Datum;
					tbxAltitude.Text = config.Altitude.ToString();
					tbxNearestCity.Text = config.NearestTown;
					pnlCoordinates.Enabled = true;
				}
				else
				{
					tbxLong.Text = string.Empty;
					tbxLat.Text = string.Empty;
					tbxNearestCity.Text = string.Empty;
					cbxMFt.SelectedIndex = -1;
					cbxAltType.SelectedIndex = -1;
					tbxAltitude.Text = string.Empty;
					pnlCoordinates.Enabled = false;
				}
				SetClean();
				btnRename.Enabled = (config != NEW_SET);
			}
			else
			{
				pnlCfgDetail.Enabled = false;
				cbxPermanent.Enabled = false;
				pnlCoordinates.Enabled = false;
			}
		}

		private void frmSubmitReport_FormClosing(object sender, FormClosingEventArgs e)
		{
			// never closed while a report is being sent
			e.Cancel = (m_Sending || !Enabled);
		}

		private void cbxPermanent_CheckedChanged(object sender, EventArgs e)
		{
			pnlCoordinates.Enabled = cbxPermanent.Checked;
			SetDirty();
		}

		/// <summary>
		/// The dialog gets the other configurations' names. Reassigning the item refreshes the
		/// combo box's text, and the current name follows a rename.
		/// </summary>
		private void btnRename_Click(object sender, EventArgs e)
		{
			OwEquipmentConfiguration configSet = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (configSet != null && configSet != NEW_SET)
			{
				using (frmSaveConfigAs dlg = new frmSaveConfigAs(frmSaveConfigAs.DialogType.ConfigurationEdit, m_Details.Configurations.Where(x => x != configSet).Select(x => x.Name)))
				{
					dlg.tbxName.Text = configSet.Name;
					if (dlg.ShowDialog(this) == DialogResult.OK)
					{
						bool wasCurrent = configSet.Name.Equals(m_Details.CurrentConfigurationName, StringComparison.InvariantCultureIgnoreCase);
						configSet.Name = dlg.tbxName.Text;
						if (wasCurrent)
							m_Details.CurrentConfigurationName = configSet.Name;
						cbxConfiguration.Items[cbxConfiguration.SelectedIndex] = configSet;
						SaveDetails();
					}
				}
			}
		}

		/// <summary>
		/// After a confirmed delete, the settings are saved, the controls cleared, and no
		/// configuration is selected.
		/// </summary>
		private void btnDel_Click(object sender, EventArgs e)
		{
			OwEquipmentConfiguration configSet = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (configSet != null && configSet != NEW_SET && MessageBox.Show(this, string.Format("Delete '{0}'?", configSet.Name), "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				m_Details.Configurations.Remove(configSet);
				m_Details.CurrentConfigurationName = string.Empty;
				SaveDetails();

				cbxConfiguration.Items.RemoveAt(cbxConfiguration.SelectedIndex);
				cbxTelescopeType.SelectedIndex = -1;
				tbxAperture.Text = string.Empty;
				cbxCmIn.SelectedIndex = -1;
				cbxTiming.SelectedIndex = -1;
				cbxCamera.SelectedIndex = -1;
				cbxTimingDevice.SelectedIndex = -1;
				cbxPermanent.Checked = false;
				tbxLong.Text = string.Empty;
				tbxLat.Text = string.Empty;
				tbxNearestCity.Text = string.Empty;
				pnlCoordinates.Enabled = false;
				cbxConfiguration.SelectedIndex = -1;
				SetClean();
			}
		}

		/// <summary>
		/// Validates only the equipment, not the observer. Selecting the saved item reloads the
		/// controls from it through the selection handler.
		/// </summary>
		private void btnSave_Click(object sender, EventArgs e)
		{
			OwEquipmentConfiguration configSet = cbxConfiguration.SelectedItem as OwEquipmentConfiguration;
			if (configSet != null)
			{
				if (!ValidateConfiguration())
					return;

				if (configSet == NEW_SET)
				{
					configSet = AddNewConfiguration();
					if (configSet == null)
						return;
				}

				CopyControlsTo(configSet);
				SaveDetails();

				cbxConfiguration.SelectedIndex = cbxConfiguration.Items.IndexOf(configSet);
				SetClean();
			}
		}

		private void SetClean()
		{
			// The Save button's enabled state is the only record of unsaved configuration edits.
			btnSave.Enabled = false;
		}

		private void SetDirty()
		{
			btnSave.Enabled = true;
		}

		private void tbxLong_TextChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void tbxLat_TextChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbNS_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxEW_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void tbxAltitude_TextChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void tbxAperture_TextChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxMFt_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxAltType_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxCmIn_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxTiming_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxCamera_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxTimingDevice_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void cbxTelescopeType_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		/// <summary>
		/// The pages are updated once they exist. After loading, a chosen region is saved at once
		/// and the status is checked again.
		/// </summary>
		private void cbxRegion_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (m_PnlEvents != null)
				ShowPage();
			ShowRegionSite();
			if (m_Loaded && cbxRegion.SelectedIndex > -1)
			{
				CopyRegion();
				SaveDetails();
				CheckSubmissionStatus();
			}
		}

		private void CopyRegion()
		{
			// The combo box item becomes its stored code through RegionCode.
			m_Details.Region = RegionCode(cbxRegion.SelectedIndex);
			m_Details.RegionOther = false;
		}

		/// <summary>The chosen region's site name and link - shown only once a region is chosen</summary>
		private void ShowRegionSite()
		{
			int item = cbxRegion.SelectedIndex;
			string name = item >= 0 ? REGION_SITES[item] : null;
			string url = item >= 0 ? REGION_LINKS[item] : null;
			lblRegionName.Text = name ?? string.Empty;
			lblRegionName.Visible = name != null;
			llRegionLink.Text = url ?? string.Empty;
			llRegionLink.Visible = url != null;
		}

		private void llRegionLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (string.IsNullOrEmpty(llRegionLink.Text))
				return;
			try
			{
				System.Diagnostics.Process.Start(llRegionLink.Text);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, string.Format("{0} could not be opened: {1}", llRegionLink.Text, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// -1 for a code not in REGION_CODES.
		/// </summary>
		internal static int RegionItem(int regionCode)
		{
			return Array.IndexOf(REGION_CODES, regionCode);
		}

		internal static int RegionCode(int item)
		{
			// -1 for an index outside the table.
			return item < 0 || item >= REGION_CODES.Length ? -1 : REGION_CODES[item];
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;
		private Button btnOK;
		private Button btnCancel;
		private ComboBox cbxRegion;
		private Label lblRegion;
		private Panel pnlLine;
		private Panel pnlMessage;
		private Label lblMessage;
		private Panel pnlControls;
		private GroupBox groupBox1;
		private Panel panel3;
		private Label label13;
		private ComboBox cbxConfiguration;
		private ComboBox cbxMethod;
		private Label label12;
		private ComboBox cbxTelescopeType;
		private Label label8;
		private ComboBox cbxTiming;
		private Label label7;
		private Label label9;
		private ComboBox cbxCmIn;
		private TextBox tbxAperture;
		private TextBox tbxEmail;
		private Label label6;
		private TextBox tbxObserver;
		private Label label1;
		private Label lblObserver2;
		private TextBox tbxObserver2;
		private CheckBox chkEtAl;
		private TextBox tbxLat;
		private Label label16;
		private TextBox tbxLong;
		private Label label17;
		private CheckBox cbxPermanent;
		private Panel pnlCoordinates;
		private ComboBox cbNS;
		private ComboBox cbxEW;
		private Button btnDel;
		private Button btnRename;
		private ComboBox cbxAltType;
		private Label label14;
		private TextBox tbxAltitude;
		private ComboBox cbxMFt;
		private Button btnSave;
		private Panel pnlCfgDetail;
		private Label label21;
		private TextBox tbxNearestCity;
		private Label label23;
		private ComboBox cbxTimingDevice;
		private ComboBox cbxCamera;
		private Label label24;
		private Label lblRegionName;
		private LinkLabel llRegionLink;

		/// <summary>
		/// Builds the fixed controls; CreateHeader and the constructor move and resize some of them
		/// afterwards. CopyControlsTo stores item indices, so reordering any combo box's items
		/// changes what saved configurations mean.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.cbxRegion = new System.Windows.Forms.ComboBox();
			this.lblRegion = new System.Windows.Forms.Label();
			this.pnlLine = new System.Windows.Forms.Panel();
			this.pnlMessage = new System.Windows.Forms.Panel();
			this.pnlControls = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.pnlCfgDetail = new System.Windows.Forms.Panel();
			this.cbxCamera = new System.Windows.Forms.ComboBox();
			this.label24 = new System.Windows.Forms.Label();
			this.label23 = new System.Windows.Forms.Label();
			this.cbxTimingDevice = new System.Windows.Forms.ComboBox();
			this.label8 = new System.Windows.Forms.Label();
			this.tbxAperture = new System.Windows.Forms.TextBox();
			this.cbxCmIn = new System.Windows.Forms.ComboBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.cbxTiming = new System.Windows.Forms.ComboBox();
			this.cbxMethod = new System.Windows.Forms.ComboBox();
			this.label12 = new System.Windows.Forms.Label();
			this.cbxTelescopeType = new System.Windows.Forms.ComboBox();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnDel = new System.Windows.Forms.Button();
			this.btnRename = new System.Windows.Forms.Button();
			this.cbxPermanent = new System.Windows.Forms.CheckBox();
			this.panel3 = new System.Windows.Forms.Panel();
			this.label13 = new System.Windows.Forms.Label();
			this.cbxConfiguration = new System.Windows.Forms.ComboBox();
			this.pnlCoordinates = new System.Windows.Forms.Panel();
			this.label21 = new System.Windows.Forms.Label();
			this.tbxNearestCity = new System.Windows.Forms.TextBox();
			this.cbxMFt = new System.Windows.Forms.ComboBox();
			this.cbxAltType = new System.Windows.Forms.ComboBox();
			this.label14 = new System.Windows.Forms.Label();
			this.tbxAltitude = new System.Windows.Forms.TextBox();
			this.tbxLong = new System.Windows.Forms.TextBox();
			this.cbNS = new System.Windows.Forms.ComboBox();
			this.label17 = new System.Windows.Forms.Label();
			this.cbxEW = new System.Windows.Forms.ComboBox();
			this.label16 = new System.Windows.Forms.Label();
			this.tbxLat = new System.Windows.Forms.TextBox();
			this.tbxEmail = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.tbxObserver = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.lblObserver2 = new System.Windows.Forms.Label();
			this.tbxObserver2 = new System.Windows.Forms.TextBox();
			this.chkEtAl = new System.Windows.Forms.CheckBox();
			this.lblMessage = new System.Windows.Forms.Label();
			this.lblRegionName = new System.Windows.Forms.Label();
			this.llRegionLink = new System.Windows.Forms.LinkLabel();
			this.pnlMessage.SuspendLayout();
			this.pnlControls.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.pnlCfgDetail.SuspendLayout();
			this.pnlCoordinates.SuspendLayout();
			this.SuspendLayout();
			//
			// btnOK
			//
			this.btnOK.Location = new System.Drawing.Point(390, 358);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(100, 23);
			this.btnOK.TabIndex = 0;
			this.btnOK.Text = "Submit Report";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			//
			// btnCancel
			//
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(496, 358);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(100, 23);
			this.btnCancel.TabIndex = 14;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			//
			// cbxRegion
			//
			this.cbxRegion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxRegion.FormattingEnabled = true;
			this.cbxRegion.Items.AddRange(new object[] {
			"Australasia",
			"Europe",
			"North America"});
			this.cbxRegion.Location = new System.Drawing.Point(69, 6);
			this.cbxRegion.Name = "cbxRegion";
			this.cbxRegion.Size = new System.Drawing.Size(110, 21);
			this.cbxRegion.TabIndex = 18;
			this.cbxRegion.SelectedIndexChanged += new System.EventHandler(this.cbxRegion_SelectedIndexChanged);
			//
			// lblRegion
			//
			this.lblRegion.AutoSize = true;
			this.lblRegion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.lblRegion.Location = new System.Drawing.Point(12, 9);
			this.lblRegion.Name = "lblRegion";
			this.lblRegion.Size = new System.Drawing.Size(51, 13);
			this.lblRegion.TabIndex = 17;
			this.lblRegion.Text = "Region:";
			//
			// pnlLine
			//
			this.pnlLine.BackColor = System.Drawing.SystemColors.ControlText;
			this.pnlLine.Location = new System.Drawing.Point(12, 34);
			this.pnlLine.Name = "pnlLine";
			this.pnlLine.Size = new System.Drawing.Size(584, 1);
			this.pnlLine.TabIndex = 19;
			//
			// pnlMessage
			//
			this.pnlMessage.BackColor = System.Drawing.SystemColors.Control;
			this.pnlMessage.Controls.Add(this.pnlControls);
			this.pnlMessage.Controls.Add(this.lblMessage);
			this.pnlMessage.Controls.Add(this.btnCancel);
			this.pnlMessage.Controls.Add(this.btnOK);
			this.pnlMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMessage.Location = new System.Drawing.Point(3, 3);
			this.pnlMessage.Name = "pnlMessage";
			this.pnlMessage.Size = new System.Drawing.Size(608, 433);
			this.pnlMessage.TabIndex = 20;
			//
			// pnlControls
			//
			this.pnlControls.Controls.Add(this.groupBox1);
			this.pnlControls.Controls.Add(this.tbxEmail);
			this.pnlControls.Controls.Add(this.label6);
			this.pnlControls.Controls.Add(this.tbxObserver);
			this.pnlControls.Controls.Add(this.label1);
			this.pnlControls.Controls.Add(this.lblObserver2);
			this.pnlControls.Controls.Add(this.tbxObserver2);
			this.pnlControls.Controls.Add(this.chkEtAl);
			this.pnlControls.Location = new System.Drawing.Point(11, 42);
			this.pnlControls.Name = "pnlControls";
			this.pnlControls.Size = new System.Drawing.Size(594, 310);
			this.pnlControls.TabIndex = 1;
			//
			// groupBox1
			//
			this.groupBox1.Controls.Add(this.pnlCfgDetail);
			this.groupBox1.Controls.Add(this.btnSave);
			this.groupBox1.Controls.Add(this.btnDel);
			this.groupBox1.Controls.Add(this.btnRename);
			this.groupBox1.Controls.Add(this.cbxPermanent);
			this.groupBox1.Controls.Add(this.panel3);
			this.groupBox1.Controls.Add(this.label13);
			this.groupBox1.Controls.Add(this.cbxConfiguration);
			this.groupBox1.Controls.Add(this.pnlCoordinates);
			this.groupBox1.Location = new System.Drawing.Point(0, 60);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(584, 247);
			this.groupBox1.TabIndex = 25;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Equipment Set";
			//
			// pnlCfgDetail
			//
			this.pnlCfgDetail.Controls.Add(this.cbxCamera);
			this.pnlCfgDetail.Controls.Add(this.label24);
			this.pnlCfgDetail.Controls.Add(this.label23);
			this.pnlCfgDetail.Controls.Add(this.cbxTimingDevice);
			this.pnlCfgDetail.Controls.Add(this.label8);
			this.pnlCfgDetail.Controls.Add(this.tbxAperture);
			this.pnlCfgDetail.Controls.Add(this.cbxCmIn);
			this.pnlCfgDetail.Controls.Add(this.label9);
			this.pnlCfgDetail.Controls.Add(this.label7);
			this.pnlCfgDetail.Controls.Add(this.cbxTiming);
			this.pnlCfgDetail.Controls.Add(this.cbxMethod);
			this.pnlCfgDetail.Controls.Add(this.label12);
			this.pnlCfgDetail.Controls.Add(this.cbxTelescopeType);
			this.pnlCfgDetail.Location = new System.Drawing.Point(3, 160);
			this.pnlCfgDetail.Name = "pnlCfgDetail";
			this.pnlCfgDetail.Size = new System.Drawing.Size(577, 78);
			this.pnlCfgDetail.TabIndex = 39;
			//
			// cbxCamera
			//
			this.cbxCamera.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxCamera.FormattingEnabled = true;
			this.cbxCamera.Items.AddRange(new object[] {
			"Visual",
			"Photometer",
			"PC165-DNR",
			"PC164C",
			"PC164C-EX",
			"Watec 120N",
			"Watec 120N+",
			"Watec 910HX",
			"Watec 910BD",
			"Watec 902H",
			"Mintron 12v1C-EX",
			"Mallincam",
			"Mallincam",
			"CCD",
			"Samsung SBC-2000",
			"KPC-350BH",
			"LN-300-11673",
			"Flea 3-03S1 with ADVS",
			"Flea 3-03S3 with ADVS",
			"Flea 3-28S4M with ADVS",
			"Grasshopper Express with ADVS",
			"G-Star",
			"Other - List in Comments"});
			this.cbxCamera.Location = new System.Drawing.Point(357, 54);
			this.cbxCamera.Name = "cbxCamera";
			this.cbxCamera.Size = new System.Drawing.Size(206, 21);
			this.cbxCamera.TabIndex = 29;
			this.cbxCamera.SelectedIndexChanged += new System.EventHandler(this.cbxCamera_SelectedIndexChanged);
			//
			// label24
			//
			this.label24.AutoSize = true;
			this.label24.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label24.Location = new System.Drawing.Point(298, 57);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(53, 13);
			this.label24.TabIndex = 28;
			this.label24.Text = "Camera:";
			//
			// label23
			//
			this.label23.AutoSize = true;
			this.label23.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label23.Location = new System.Drawing.Point(18, 58);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(51, 13);
			this.label23.TabIndex = 27;
			this.label23.Text = "Device:";
			//
			// cbxTimingDevice
			//
			this.cbxTimingDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxTimingDevice.FormattingEnabled = true;
			this.cbxTimingDevice.Items.AddRange(new object[] {
			"Stopwatch",
			"WWV Radio Time",
			"Beeperbox",
			"GPS",
			"Computer NTP",
			"KIWI-OSD",
			"IOTA-VTI",
			"GPS-ABC",
			"ADVS",
			"Cellphone",
			"Other - Specify in Comments"});
			this.cbxTimingDevice.Location = new System.Drawing.Point(72, 54);
			this.cbxTimingDevice.Name = "cbxTimingDevice";
			this.cbxTimingDevice.Size = new System.Drawing.Size(206, 21);
			this.cbxTimingDevice.TabIndex = 26;
			this.cbxTimingDevice.SelectedIndexChanged += new System.EventHandler(this.cbxTimingDevice_SelectedIndexChanged);
			//
			// label8
			//
			this.label8.AutoSize = true;
			this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label8.Location = new System.Drawing.Point(7, 6);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(102, 13);
			this.label8.TabIndex = 15;
			this.label8.Text = "Telescope Type:";
			//
			// tbxAperture
			//
			this.tbxAperture.Location = new System.Drawing.Point(447, 4);
			this.tbxAperture.Name = "tbxAperture";
			this.tbxAperture.Size = new System.Drawing.Size(62, 20);
			this.tbxAperture.TabIndex = 18;
			this.tbxAperture.TextChanged += new System.EventHandler(this.tbxAperture_TextChanged);
			//
			// cbxCmIn
			//
			this.cbxCmIn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxCmIn.FormattingEnabled = true;
			this.cbxCmIn.Items.AddRange(new object[] {
			"cm",
			"in"});
			this.cbxCmIn.Location = new System.Drawing.Point(515, 3);
			this.cbxCmIn.Name = "cbxCmIn";
			this.cbxCmIn.Size = new System.Drawing.Size(48, 21);
			this.cbxCmIn.TabIndex = 19;
			this.cbxCmIn.SelectedIndexChanged += new System.EventHandler(this.cbxCmIn_SelectedIndexChanged);
			//
			// label9
			//
			this.label9.AutoSize = true;
			this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label9.Location = new System.Drawing.Point(382, 6);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(59, 13);
			this.label9.TabIndex = 17;
			this.label9.Text = "Aperture:";
			//
			// label7
			//
			this.label7.AutoSize = true;
			this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label7.Location = new System.Drawing.Point(18, 33);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(48, 13);
			this.label7.TabIndex = 18;
			this.label7.Text = "Timing:";
			//
			// cbxTiming
			//
			this.cbxTiming.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxTiming.FormattingEnabled = true;
			this.cbxTiming.Items.AddRange(new object[] {
			"GPS - time inserted",
			"GPS - other linking",
			"Video + audio time signal",
			"Tape Recorder + time signal",
			"Eye-Ear + time signal",
			"Stopwatch",
			"Radio broadcast - calibrated",
			"other"});
			this.cbxTiming.Location = new System.Drawing.Point(72, 30);
			this.cbxTiming.Name = "cbxTiming";
			this.cbxTiming.Size = new System.Drawing.Size(206, 21);
			this.cbxTiming.TabIndex = 20;
			this.cbxTiming.SelectedIndexChanged += new System.EventHandler(this.cbxTiming_SelectedIndexChanged);
			//
			// cbxMethod
			//
			this.cbxMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxMethod.FormattingEnabled = true;
			this.cbxMethod.Items.AddRange(new object[] {
			"Video with frame analysis"});
			this.cbxMethod.Location = new System.Drawing.Point(357, 31);
			this.cbxMethod.Name = "cbxMethod";
			this.cbxMethod.Size = new System.Drawing.Size(206, 21);
			this.cbxMethod.TabIndex = 25;
			this.cbxMethod.TabStop = false;
			//
			// label12
			//
			this.label12.AutoSize = true;
			this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label12.Location = new System.Drawing.Point(298, 34);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(53, 13);
			this.label12.TabIndex = 24;
			this.label12.Text = "Method:";
			//
			// cbxTelescopeType
			//
			this.cbxTelescopeType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxTelescopeType.FormattingEnabled = true;
			this.cbxTelescopeType.Items.AddRange(new object[] {
			"Newtonian",
			"SCT including Cass and Mak",
			"Refractor",
			"Dobsonian",
			"binoculars",
			"no optical aid",
			"other - specify below"});
			this.cbxTelescopeType.Location = new System.Drawing.Point(115, 3);
			this.cbxTelescopeType.Name = "cbxTelescopeType";
			this.cbxTelescopeType.Size = new System.Drawing.Size(236, 21);
			this.cbxTelescopeType.TabIndex = 16;
			this.cbxTelescopeType.SelectedIndexChanged += new System.EventHandler(this.cbxTelescopeType_SelectedIndexChanged);
			//
			// btnSave
			//
			this.btnSave.Location = new System.Drawing.Point(136, 74);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(56, 23);
			this.btnSave.TabIndex = 38;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			//
			// btnDel
			//
			this.btnDel.Location = new System.Drawing.Point(76, 74);
			this.btnDel.Name = "btnDel";
			this.btnDel.Size = new System.Drawing.Size(56, 23);
			this.btnDel.TabIndex = 37;
			this.btnDel.Text = "Delete";
			this.btnDel.UseVisualStyleBackColor = true;
			this.btnDel.Click += new System.EventHandler(this.btnDel_Click);
			//
			// btnRename
			//
			this.btnRename.Location = new System.Drawing.Point(16, 74);
			this.btnRename.Name = "btnRename";
			this.btnRename.Size = new System.Drawing.Size(56, 23);
			this.btnRename.TabIndex = 36;
			this.btnRename.Text = "Rename";
			this.btnRename.UseVisualStyleBackColor = true;
			this.btnRename.Click += new System.EventHandler(this.btnRename_Click);
			//
			// cbxPermanent
			//
			this.cbxPermanent.AutoSize = true;
			this.cbxPermanent.Location = new System.Drawing.Point(378, 16);
			this.cbxPermanent.Name = "cbxPermanent";
			this.cbxPermanent.Size = new System.Drawing.Size(176, 17);
			this.cbxPermanent.TabIndex = 28;
			this.cbxPermanent.Text = "This is a permanent observatory";
			this.cbxPermanent.UseVisualStyleBackColor = true;
			this.cbxPermanent.CheckedChanged += new System.EventHandler(this.cbxPermanent_CheckedChanged);
			//
			// panel3
			//
			this.panel3.Location = new System.Drawing.Point(590, 25);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(200, 100);
			this.panel3.TabIndex = 1;
			//
			// label13
			//
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(13, 23);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(103, 13);
			this.label13.TabIndex = 27;
			this.label13.Text = "Configuration Name:";
			//
			// cbxConfiguration
			//
			this.cbxConfiguration.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxConfiguration.FormattingEnabled = true;
			this.cbxConfiguration.Location = new System.Drawing.Point(16, 44);
			this.cbxConfiguration.Name = "cbxConfiguration";
			this.cbxConfiguration.Size = new System.Drawing.Size(176, 21);
			this.cbxConfiguration.TabIndex = 26;
			this.cbxConfiguration.SelectedIndexChanged += new System.EventHandler(this.cbxConfiguration_SelectedIndexChanged);
			//
			// pnlCoordinates
			//
			this.pnlCoordinates.Controls.Add(this.label21);
			this.pnlCoordinates.Controls.Add(this.tbxNearestCity);
			this.pnlCoordinates.Controls.Add(this.cbxMFt);
			this.pnlCoordinates.Controls.Add(this.cbxAltType);
			this.pnlCoordinates.Controls.Add(this.label14);
			this.pnlCoordinates.Controls.Add(this.tbxAltitude);
			this.pnlCoordinates.Controls.Add(this.tbxLong);
			this.pnlCoordinates.Controls.Add(this.cbNS);
			this.pnlCoordinates.Controls.Add(this.label17);
			this.pnlCoordinates.Controls.Add(this.cbxEW);
			this.pnlCoordinates.Controls.Add(this.label16);
			this.pnlCoordinates.Controls.Add(this.tbxLat);
			this.pnlCoordinates.Location = new System.Drawing.Point(200, 34);
			this.pnlCoordinates.Name = "pnlCoordinates";
			this.pnlCoordinates.Size = new System.Drawing.Size(379, 106);
			this.pnlCoordinates.TabIndex = 35;
			//
			// label21
			//
			this.label21.Location = new System.Drawing.Point(67, 83);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(104, 13);
			this.label21.TabIndex = 39;
			this.label21.Text = "Nearest City/Town:";
			this.label21.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			//
			// tbxNearestCity
			//
			this.tbxNearestCity.Location = new System.Drawing.Point(178, 80);
			this.tbxNearestCity.Name = "tbxNearestCity";
			this.tbxNearestCity.Size = new System.Drawing.Size(201, 20);
			this.tbxNearestCity.TabIndex = 40;
			//
			// cbxMFt
			//
			this.cbxMFt.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxMFt.FormattingEnabled = true;
			this.cbxMFt.Items.AddRange(new object[] {
			"m",
			"ft"});
			this.cbxMFt.Location = new System.Drawing.Point(253, 54);
			this.cbxMFt.Name = "cbxMFt";
			this.cbxMFt.Size = new System.Drawing.Size(36, 21);
			this.cbxMFt.TabIndex = 38;
			this.cbxMFt.SelectedIndexChanged += new System.EventHandler(this.cbxMFt_SelectedIndexChanged);
			//
			// cbxAltType
			//
			this.cbxAltType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxAltType.FormattingEnabled = true;
			this.cbxAltType.Items.AddRange(new object[] {
			"NAD1927",
			"WGS84",
			"EP1950",
			"Tokyo",
			"GBSN80",
			"Other"});
			this.cbxAltType.Location = new System.Drawing.Point(295, 54);
			this.cbxAltType.Name = "cbxAltType";
			this.cbxAltType.Size = new System.Drawing.Size(84, 21);
			this.cbxAltType.TabIndex = 37;
			this.cbxAltType.SelectedIndexChanged += new System.EventHandler(this.cbxAltType_SelectedIndexChanged);
			//
			// label14
			//
			this.label14.AutoSize = true;
			this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label14.Location = new System.Drawing.Point(117, 58);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(54, 13);
			this.label14.TabIndex = 35;
			this.label14.Text = "Altitude:";
			//
			// tbxAltitude
			//
			this.tbxAltitude.Location = new System.Drawing.Point(178, 55);
			this.tbxAltitude.Name = "tbxAltitude";
			this.tbxAltitude.Size = new System.Drawing.Size(71, 20);
			this.tbxAltitude.TabIndex = 36;
			this.tbxAltitude.TextChanged += new System.EventHandler(this.tbxAltitude_TextChanged);
			//
			// tbxLong
			//
			this.tbxLong.Location = new System.Drawing.Point(178, 3);
			this.tbxLong.Name = "tbxLong";
			this.tbxLong.Size = new System.Drawing.Size(131, 20);
			this.tbxLong.TabIndex = 30;
			this.tbxLong.TextChanged += new System.EventHandler(this.tbxLong_TextChanged);
			//
			// cbNS
			//
			this.cbNS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbNS.FormattingEnabled = true;
			this.cbNS.Items.AddRange(new object[] {
			"N",
			"S"});
			this.cbNS.Location = new System.Drawing.Point(315, 28);
			this.cbNS.Name = "cbNS";
			this.cbNS.Size = new System.Drawing.Size(64, 21);
			this.cbNS.TabIndex = 34;
			this.cbNS.SelectedIndexChanged += new System.EventHandler(this.cbNS_SelectedIndexChanged);
			//
			// label17
			//
			this.label17.AutoSize = true;
			this.label17.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label17.Location = new System.Drawing.Point(105, 6);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(67, 13);
			this.label17.TabIndex = 29;
			this.label17.Text = "Longitude:";
			//
			// cbxEW
			//
			this.cbxEW.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxEW.FormattingEnabled = true;
			this.cbxEW.Items.AddRange(new object[] {
			"E",
			"W"});
			this.cbxEW.Location = new System.Drawing.Point(315, 2);
			this.cbxEW.Name = "cbxEW";
			this.cbxEW.Size = new System.Drawing.Size(64, 21);
			this.cbxEW.TabIndex = 33;
			this.cbxEW.SelectedIndexChanged += new System.EventHandler(this.cbxEW_SelectedIndexChanged);
			//
			// label16
			//
			this.label16.AutoSize = true;
			this.label16.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label16.Location = new System.Drawing.Point(114, 32);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(57, 13);
			this.label16.TabIndex = 31;
			this.label16.Text = "Latitude:";
			//
			// tbxLat
			//
			this.tbxLat.Location = new System.Drawing.Point(178, 29);
			this.tbxLat.Name = "tbxLat";
			this.tbxLat.Size = new System.Drawing.Size(131, 20);
			this.tbxLat.TabIndex = 32;
			this.tbxLat.TextChanged += new System.EventHandler(this.tbxLat_TextChanged);
			//
			// tbxEmail
			//
			this.tbxEmail.Location = new System.Drawing.Point(378, 6);
			this.tbxEmail.Name = "tbxEmail";
			this.tbxEmail.Size = new System.Drawing.Size(206, 20);
			this.tbxEmail.TabIndex = 20;
			//
			// label6
			//
			this.label6.AutoSize = true;
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label6.Location = new System.Drawing.Point(331, 9);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(41, 13);
			this.label6.TabIndex = 19;
			this.label6.Text = "Email:";
			//
			// tbxObserver
			//
			this.tbxObserver.Location = new System.Drawing.Point(103, 6);
			this.tbxObserver.Name = "tbxObserver";
			this.tbxObserver.Size = new System.Drawing.Size(160, 20);
			this.tbxObserver.TabIndex = 14;
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.label1.Location = new System.Drawing.Point(37, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(62, 13);
			this.label1.TabIndex = 13;
			this.label1.Text = "Observer:";
			//
			// lblObserver2
			//
			this.lblObserver2.AutoSize = true;
			this.lblObserver2.Location = new System.Drawing.Point(37, 35);
			this.lblObserver2.Name = "lblObserver2";
			this.lblObserver2.Size = new System.Drawing.Size(62, 13);
			this.lblObserver2.TabIndex = 15;
			this.lblObserver2.Text = "Observer 2:";
			//
			// tbxObserver2
			//
			this.tbxObserver2.Location = new System.Drawing.Point(103, 32);
			this.tbxObserver2.Name = "tbxObserver2";
			this.tbxObserver2.Size = new System.Drawing.Size(160, 20);
			this.tbxObserver2.TabIndex = 16;
			//
			// chkEtAl
			//
			this.chkEtAl.AutoSize = true;
			this.chkEtAl.Location = new System.Drawing.Point(272, 34);
			this.chkEtAl.Name = "chkEtAl";
			this.chkEtAl.Size = new System.Drawing.Size(49, 17);
			this.chkEtAl.TabIndex = 17;
			this.chkEtAl.Text = "et al.";
			this.chkEtAl.UseVisualStyleBackColor = true;
			//
			// lblMessage
			//
			this.lblMessage.AutoSize = true;
			this.lblMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.lblMessage.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblMessage.Location = new System.Drawing.Point(180, 158);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(0, 16);
			this.lblMessage.TabIndex = 0;
			//
			// lblRegionName
			//
			this.lblRegionName.AutoSize = true;
			this.lblRegionName.Location = new System.Drawing.Point(189, 9);
			this.lblRegionName.Name = "lblRegionName";
			this.lblRegionName.Size = new System.Drawing.Size(0, 13);
			this.lblRegionName.TabIndex = 21;
			//
			// llRegionLink
			//
			this.llRegionLink.Location = new System.Drawing.Point(396, 9);
			this.llRegionLink.Name = "llRegionLink";
			this.llRegionLink.Size = new System.Drawing.Size(200, 13);
			this.llRegionLink.TabIndex = 22;
			this.llRegionLink.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.llRegionLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llRegionLink_LinkClicked);
			//
			// frmSubmitReport
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(614, 439);
			this.Controls.Add(this.llRegionLink);
			this.Controls.Add(this.lblRegionName);
			this.Controls.Add(this.pnlLine);
			this.Controls.Add(this.cbxRegion);
			this.Controls.Add(this.lblRegion);
			this.Controls.Add(this.pnlMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmSubmitReport";
			this.Padding = new System.Windows.Forms.Padding(3);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Submit Report";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmSubmitReport_FormClosing);
			this.pnlMessage.ResumeLayout(false);
			this.pnlMessage.PerformLayout();
			this.pnlControls.ResumeLayout(false);
			this.pnlControls.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.pnlCfgDetail.ResumeLayout(false);
			this.pnlCfgDetail.PerformLayout();
			this.pnlCoordinates.ResumeLayout(false);
			this.pnlCoordinates.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Lists the sites the user already reported from. OK with a null ChosenSite means a new
		/// station; OK with a site means updating that site's report; Cancel makes the caller stop.
		/// </summary>
		private class frmStationChoice : Form
		{
			private readonly ListBox m_List;
			private readonly Button m_BtnUpdate;
			public string ChosenSite { get; private set; }

			public frmStationChoice(string station, string[] sites)
			{
				Text = "Submit Report";
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MaximizeBox = false;
				MinimizeBox = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterParent;
				ClientSize = new Size(440, 236);
				Label lblMessage = new Label
				{
					AutoSize = false, UseMnemonic = false, Location = new Point(12, 10), Size = new Size(416, 50),
					Text = string.Format("You have submitted reports of this event from the stations below, and '{0}' is none of them.\r\n\r\nIs this a new station's report, or an update of one of those?", station)
				};
				m_List = new ListBox { Location = new Point(12, 66), Size = new Size(416, 108), IntegralHeight = false };
				m_List.Items.AddRange(sites.Cast<object>().ToArray());
				// Update Its Report is enabled only while a site is selected.
				m_List.SelectedIndexChanged += (s, e) => m_BtnUpdate.Enabled = m_List.SelectedIndex >= 0;
				m_List.DoubleClick += (s, e) => { if (m_List.SelectedIndex >= 0) PickSelected(); };
				m_BtnUpdate = new Button { Text = "Update Its Report", Location = new Point(12, 196), Size = new Size(132, 26), Enabled = false, UseVisualStyleBackColor = true };
				m_BtnUpdate.Click += (s, e) => PickSelected();
				Button btnNew = new Button { Text = "New Station", Location = new Point(212, 196), Size = new Size(104, 26), UseVisualStyleBackColor = true };
				// New Station is also the Enter key's button.
				btnNew.Click += (s, e) => { ChosenSite = null; DialogResult = DialogResult.OK; Close(); };
				Button btnCancelChoice = new Button { Text = "Cancel", Location = new Point(324, 196), Size = new Size(104, 26), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
				AcceptButton = btnNew;
				CancelButton = btnCancelChoice;
				m_ToolTipOf(btnNew, "Report the station as new, under the name chosen.");
				m_ToolTipOf(m_BtnUpdate, "The report is an amendment of the station picked - its name is taken.");
				Controls.AddRange(new Control[] { lblMessage, m_List, m_BtnUpdate, btnNew, btnCancelChoice });
				BraladorLook.TintControls(this);
			}

			private readonly ToolTip m_Tips = new ToolTip();

			private void m_ToolTipOf(Control control, string text)
			{
				m_Tips.SetToolTip(control, text);
			}

			private void PickSelected()
			{
				ChosenSite = (string)m_List.SelectedItem;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		/// <summary>
		/// A red arc turning 30 degrees every 80 ms, a full turn in 12 ticks (about 0.96 s). Shown
		/// sets Visible, and the timer runs only while the control is visible.
		/// </summary>
		private class Spinner : Control
		{
			private int m_Angle;
			private bool m_Shown;
			private readonly Timer m_Timer = new Timer { Interval = 80 };
			public bool Shown
			{
				get { return m_Shown; }
				set { m_Shown = value; Visible = value; }
			}

			public Spinner()
			{
				SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				BackColor = Color.Transparent;
				Size = new Size(16, 16);
				m_Timer.Tick += (s, e) =>
				{
					m_Angle = (m_Angle + 30) % 360;
					Invalidate();
				};
			}

			protected override void OnVisibleChanged(EventArgs e)
			{
				base.OnVisibleChanged(e);
				m_Timer.Enabled = Visible;
			}

			/// <summary>
			/// Draws a 270-degree arc inset 2 px, starting at the current angle.
			/// </summary>
			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using (Pen pen = new Pen(REPORT_RED, 2.5f))
					e.Graphics.DrawArc(pen, 2, 2, Width - 5, Height - 5, m_Angle, 270);
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					m_Timer.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
