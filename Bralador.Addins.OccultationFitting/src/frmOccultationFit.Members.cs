/*
 * Builds the occultation fit window on the host's light curve and holds the state that the
 * window's other parts share. The constructor first reads the occulted star's index, the
 * comparison stars, any stored camera and the event's identity. It then builds the settings panel
 * and wires its events to refits, test refreshes and report actions, and creates one worker for
 * fits and one for Monte Carlo runs. After that it themes and builds the chart, panels and menus,
 * and calls LoadData last, because LoadData sets controls made earlier. The helpers turn the
 * current fits, the prediction and the frame times into star times, report tokens, report records
 * and a window image.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Bralador.Addins.OccultationFitting.Reporting;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Bralador.SDK;
using ZedGraph;
using Label = System.Windows.Forms.Label;

namespace Bralador.Addins.OccultationFitting
{
	/// <summary>
	/// The constructor, the designer's controls and the fields, constants, P/Invokes and helpers
	/// that the other pieces of frmOccultationFit use.
	/// </summary>
	public partial class frmOccultationFit
	{
		#region Constants

		private const int MONTE_CARLO_TRIAL_COUNT = 1000;
		private const int MONTE_CARLO_RERUN_TRIAL_COUNT = 5000;
		// The full scale of the progress bar (a percentage), also the trials of the quick Star 2 estimate.
		private const int STAR_B_ESTIMATE_TRIALS = 100;
		private const int REPORT_LC_POINTS_AROUND_EVENTS = 200;
		private const int RECENTER_BUTTON_SIZE = 22;
		private const float AXIS_FONT_SIZE = 11f;
		private const int FRAME_AXIS_MIN_LABEL_PIXELS = 60;
		// The least pixel gap between two magnitude marks.
		private const double MAGNITUDE_MIN_MARK_PIXELS = 10;
		private const double MAGNITUDE_MIN_LABEL_PIXELS = 14;
		private const double MAGNITUDE_UNIT_CLEARANCE = 20;
		/// <summary>
		/// Alpha on the 0–255 scale of Color.FromArgb: 255 is opaque, so valid data draws solid
		/// while invalid points (90) and dropped-frame shading (60) stay faint.
		/// </summary>
		private const int DATA_ALPHA = 255;
		private const int INVALID_DATA_ALPHA = 90;
		private const int DROPPED_FRAME_SHADE_ALPHA = 60;

		/// <summary>
		/// Labels for which star of a double star a hint applies to.
		/// </summary>
		private const string HINT_BOTH_STARS = "Both stars";
		private const string HINT_STAR_1_ONLY = "Star 1 only";
		private const string HINT_STAR_2_ONLY = "Star 2 only";

		// The light curve's own instrumental delay status, as shown after "ID: ".
		private const string DELAYS_NOT_APPLIED = "Not Applied";
		private const string LINE_DELAY_APPLIED = "Line Delay Applied";
		private const string READOUT_CORRECTION_APPLIED = "Readout Correction Applied";
		private const string FRAME_READOUT_TIME_IN_ERRORS = "Frame Readout Time in Errors";
		private const string TOTAL_TIMING_CORRECTION_APPLIED = "Total Timing Correction Applied";
		private const string ACQUISITION_DELAY_AT_STAR_LINE_APPLIED = "Acquisition Delay Applied (Star's Line)";
		private const string ACQUISITION_AND_LINE_DELAY_APPLIED = "Acquisition & Line Delay Applied";
		private const string FRAME_CENTER_CORRECTION_APPLIED = "Frame Center Correction Applied";

		/// <summary>
		/// Win32 values for the SendMessage and ShowWindow imports below.
		/// </summary>
		private const int WM_COMMAND = 0x0111;
		private const int TTM_POP = 0x041C;
		private const int SW_HIDE = 0;

		#endregion

		#region P/Invokes

		/// <summary>
		/// Icon-handle imports. Where user32.dll or an entry point is missing, a native call throws
		/// DllNotFoundException or EntryPointNotFoundException, and the FitAtClickCursor getter
		/// catches those.
		/// </summary>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GetIconInfo(IntPtr hIcon, out IconInfo pIconInfo);

		[DllImport("user32.dll")]
		private static extern IntPtr CreateIconIndirect(ref IconInfo icon);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DestroyIcon(IntPtr hIcon);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Together these enumerate the current thread's windows; GetClassName and IsWindowVisible
		/// let a callback tell one kind of visible window from another.
		/// </summary>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadWindowsCallback lpfn, IntPtr lParam);

		[DllImport("kernel32.dll")]
		private static extern uint GetCurrentThreadId();

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		#endregion

		#region Designer controls

		private IContainer components = null;
		private ZedGraphControl zgcChart;
		private Panel pnlChartContainer;
		private StatusStrip ssStatus;
		private ToolStripProgressBar pbFitProgress;
		private ToolStripStatusLabel tsslDelayStatus;
		private ToolStripStatusLabel tsslShortEventTest;
		private ToolStripStatusLabel lblProgressStatus;
		private ToolStripStatusLabel tsslOccRepAdmin;
		private Panel pnlResults;
		private Panel pnlEventSummary;
		private Label lblSnr;
		private Label lblShortEventTest;
		private Label lblShortEventTestValue;
		private MenuStrip msMain;
		private ToolStripMenuItem miFile;
		private ToolStripMenuItem miSaveAsImage;
		private ToolStripSeparator miFileSeparator;
		private ToolStripMenuItem miExit;
		private ToolStripMenuItem miFit;
		private ToolStripMenuItem miLevel;
		private ToolStripMenuItem miLevelMean;
		private ToolStripMenuItem miLevelMedian;
		private TextBox txtDTime;
		private TextBox txtRTime;
		private Label lblVerdict;
		private Label lblResultsHeader;

		#endregion

		#region Fields

		// The light curve
		private ILightCurveDataProvider m_DataProvider;
		/// <summary>
		/// Never null after LoadData: a provider that returns null gives an empty array.
		/// </summary>
		private FluxPoint[] m_Points;
		private LightCurveProcessing m_Processing;
		/// <summary>
		/// Set only when the processing is binned; when it is null, the frame range comes from the
		/// raw points instead.
		/// </summary>
		private IntegratedFluxSeries m_Series;
		private int m_OccultedStarObjectIndex;
		/// <summary>
		/// With no points, LoadData leaves these two unchanged, so they stay 0 on a first load.
		/// </summary>
		private int m_MinFrame;
		private int m_MaxFrame;
		private bool m_IsAnalogueVideo;
		private FluxPoint[] m_TargetBackground;
		private FluxPoint[][] m_ComparisonPoints;
		private FluxPoint[][] m_ComparisonBackgrounds;
		private string[] m_ComparisonNames;
		private int[] m_ComparisonObjectIndexes;
		/// <summary>
		/// -1 until LoadData finds normalised processing.
		/// </summary>
		private int m_NormalisationObjectIndex = -1;
		private NormalisationMethod m_NormalisationMethod;
		private string m_NormalisedBy;
		private DroppedFrameReport m_DroppedFrames;
		private bool m_DroppedFramesShownOnce;
		private bool m_ShowDroppedFrames;
		private bool m_ShowZeroLevel;

		// Timing
		private bool m_FitInTime;
		private bool m_FitInFramesChosen;
		private string m_FitInFramesReason = string.Empty;
		private double m_Unit = 1.0;
		private double m_XOrigin;
		private string m_InstrumentalDelayStatus = DELAYS_NOT_APPLIED;
		private string m_RememberedCamera;
		private bool m_SelectingCamera;
		private bool m_CameraAutoSelected;
		private bool m_CameraChoiceCounted;
		private string m_AutoSelectCameraNote;

		// The events and the fits
		private ucFitSettings m_Settings;
		private frmFitLog m_Logs;
		/// <summary>
		/// The fitted events in list order; ReportedEvents numbers them from 1 by their position
		/// here.
		/// </summary>
		private List<FitEvent> m_Events = new List<FitEvent>();
		private FitEvent m_Current;
		private FitEvent m_NoneSelected;
		private OccultationEventSplit m_Split;
		private bool m_FitDipsSeparately;
		private readonly List<int[]> m_UserRegions = new List<int[]>();
		private readonly Dictionary<int, string> m_UserRegionOrigins = new Dictionary<int, string>();
		private List<KeptRegion> m_KeptRegions;
		private int[] m_SelectRegionAfterFit;
		private bool m_SelectionDeferred;
		private bool m_FailedEventsDeselected;
		private bool m_KeepChartRange;
		private bool m_ZoomToOneEvent;
		private EdgeModelChoice m_LastEdgeModel;
		private bool m_ModelFixedToPhysical;
		private ShortEventTestResult m_ShortEventTest;
		private PredictionCheck m_PredictionCheck;
		private int m_ShortEventTestRefreshes;
		private List<FitEvent> m_ShortEventTestRefreshEvents;
		private string[] m_ShortEventTestComparisonNames = new string[0];
		private bool m_ComparisonChoiceSet;
		private bool m_ShowStarB;
		private bool m_DoubleStarArmed;
		/// <summary>
		/// Keyed by the FitEvent object itself, so an event's hints are found only through that
		/// same instance.
		/// </summary>
		private readonly Dictionary<FitEvent, DoubleStarHints> m_KeptHints = new Dictionary<FitEvent, DoubleStarHints>();

		// The workers
		private BackgroundWorker m_FitWorker;
		/// <summary>
		/// Unlike the fit worker, this one supports cancellation.
		/// </summary>
		private BackgroundWorker m_MonteCarloWorker;
		private bool m_RerunPending;
		private bool m_DataChangedPending;
		private bool m_ReloadPending;
		private FitEvent m_MonteCarloEvent;
		private FitEvent m_MonteCarloQueued;
		private int m_MonteCarloQueuedTrials;
		private int m_MonteCarloTrialCount;
		private bool m_MonteCarloStoppable;
		/// <summary>
		/// Set when the window closes while either worker is busy.
		/// </summary>
		private bool m_MonteCarloStopRequested;

		// The event and its prediction
		private OwcEvent m_OwcEvent;
		/// <summary>
		/// When set, light-curve times are moved onto the predicted event's day, and the report
		/// gets a source token.
		/// </summary>
		private OccelmntPrediction m_Prediction;
		private string m_PredictionElements = string.Empty;
		private OccultationEventIdentity m_EventIdentity;
		private IdentifiedFrom m_IdentifiedFrom;
		private frmIdentifyEvent m_IdentifyEventForm;
		private bool m_IdentifyAccepted;
		private bool m_IdentifyCancelled;
		private string m_RoleCheckedForKey;

		// The chart
		private TotaChartTheme m_Theme;
		private Color m_BackgroundColor;
		private Color m_GridColor;
		private Color m_LabelColor;
		private Color m_FluxColor;
		private Color m_FitColor;
		private Color m_OtherFitColor;
		private Color m_TheoreticalColor;
		private Color m_SelectorColor;
		private Color m_MagnitudeColor;
		private Color m_DroppedFramesColor;
		private float m_DatapointSize = 4f;
		private bool m_ShowTheoretical;
		private bool m_VerticalWheelZoom;
		/// <summary>
		/// Null when no frame is selected.
		/// </summary>
		private int? m_SelectedFrame;
		private Point? m_MouseDownLocation;
		private BoxObj m_DragSelection;
		private LineObj m_SelectorLine;
		private LineItem m_SelectorDot;
		private readonly List<GraphObj> m_DroppedFrameObjs = new List<GraphObj>();
		private readonly List<GraphObj> m_FrameAxisObjs = new List<GraphObj>();
		private readonly List<GraphObj> m_HintObjs = new List<GraphObj>();
		private readonly List<GraphObj> m_MagnitudeObjs = new List<GraphObj>();
		private double m_MagnitudeYMin;
		private double m_MagnitudeYMax;
		private Cursor m_FitAtClickCursor;
		private Cursor m_HintCursor;
		/// <summary>
		/// -1 means no hint is being dragged.
		/// </summary>
		private int m_HintDragIndex = -1;
		private int m_HintDragPage = -1;
		private string m_HintRowsLayout;

		// Controls made in code
		private Button m_BtnRecenter;
		private CheckBox m_ChkZeroLevel;
		private CheckBox m_ChkDroppedFrames;
		private ToolTip m_RecenterToolTip;
		private Panel m_PnlEvents;
		private FlowLayoutPanel m_FlowEvents;
		private CheckBox m_CbxShowAllEvents;
		private CheckBox m_BtnFitAtClick;
		private CheckBox m_CbxSeparateDips;
		private ToolTip m_EventsToolTip;
		private readonly List<CheckBox> m_EventButtons = new List<CheckBox>();
		private readonly List<Button> m_EventDeleteButtons = new List<Button>();
		private readonly List<FlowLayoutPanel> m_EventBoxes = new List<FlowLayoutPanel>();
		private bool m_EventActionsEnabled = true;
		private bool m_EventsPanelShown;
		private bool m_UpdatingEventsPanel;
		private CheckBox m_ChkStarA;
		private CheckBox m_ChkStarB;
		private ToolTip m_StarToolTip;
		private int m_StarButtonFullWidth;
		private int m_StarButtonShortWidth;
		private DoubleStarFitResult m_StarButtonsFor;
		private ToolStripStatusLabel m_TsslStarB;
		private ToolStripMenuItem m_MiFitAtClick;
		private ToolStripMenuItem m_MiMonteCarlo;
		private ToolStripMenuItem m_MiRunArv;
		private ToolStripMenuItem m_MiDoubleStar;
		private ToolStripMenuItem miShowZeroLevel;
		private ToolStripMenuItem miCustomize;
		private ToolStripMenuItem miFitInFrames;
		private Bitmap m_ReviewerIcon;
		private Bitmap m_SaveJsonIcon;
		private Panel m_PnlHints;
		private Label m_LblHintsHeader;
		private Label m_LblHintsStep;
		private Label m_LblHintsInstruction;
		private FlowLayoutPanel m_PnlHintRows;
		private readonly List<Label> m_HintRowLabels = new List<Label>();
		private Button m_BtnHintsCancel;
		private Button m_BtnHintsPrevious;
		private Button m_BtnHintsNext;
		private ToolTip m_HintsToolTip;

		#endregion

		/// <summary>Raised with the frame number the user clicked in the chart, or -1 when Esc cleared the selection.</summary>
		internal event Action<int> FrameClicked;

		/// <summary>
		/// The fit window on the host's light curve. The first fit runs when the window loads.
		/// </summary>
		internal frmOccultationFit(IBraladorHost3 host, ISettingsStorageProvider settingsProvider, ILightCurveDataProvider dataProvider)
		{
			// Runs first, because pnlEventSummary, pnlResults, miFit and msMain are used below.
			InitializeComponent();

			OwcHost = host;
			SettingsProvider = settingsProvider;
			m_DataProvider = dataProvider;
			m_IsAnalogueVideo = IsAnalogueVideoSystem(dataProvider.VideoSystem);

			int occultedStarIndex;
			// The returned points are not used here; this call only finds the occulted star's
			// index. LoadData asks for the points again.
			dataProvider.GetOccultedStarFluxPoints(out occultedStarIndex);
			LoadComparisonStars(dataProvider, occultedStarIndex, out m_ComparisonNames, out m_ComparisonObjectIndexes);

			// With no stored record for the file, the remembered camera is null.
			TotaEventRecord record = TotaEventStore.Load(dataProvider.FileName);
			m_RememberedCamera = record != null ? record.CameraModel : null;
			string[] objectNames = dataProvider.GetObjectNames() ?? new string[0];
			// A missing list of names or an index outside it passes a null star name to Find.
			m_EventIdentity = OccultationEventIdentity.Find(occultedStarIndex >= 0 && occultedStarIndex < objectNames.Length ? objectNames[occultedStarIndex] : null, dataProvider.FileName, null);

			// The settings panel goes into the results panel, 4 pixels below the event summary.
			m_Settings = new ucFitSettings(dataProvider.GetInstrumentalDelayCameras(), dataProvider.VideoCameraName,
				m_RememberedCamera, m_InstrumentalDelayStatus == DELAYS_NOT_APPLIED)
			{
				Location = new Point(3, pnlEventSummary.Bottom + 4)
			};
			pnlResults.Controls.Add(m_Settings);
			m_Settings.SettingsChanged += (s, e) => OnSettingsChanged();
			m_Settings.CameraChanged += (s, e) => OnCameraChanged();
			// A change to either the running average or the comparisons refreshes the short-event
			// tests the same way.
			m_Settings.ShortEventTestRunningAverageChanged += (s, e) => RefreshShortEventTests(true);
			m_Settings.ShortEventTestComparisonsChanged += (s, e) => RefreshShortEventTests(true);
			m_Settings.SubmitReportClicked += (s, e) => SubmitReportNow();
			// The fit runs again only when identification reports success.
			m_Settings.IdentifyEventClicked += (s, e) => { if (IdentifyEventWithApiKey(this)) RunFit(); };
			m_Settings.SaveJsonClicked += (s, e) => SaveReviewJsonNow();
			m_Settings.UpdateReportJsonClicked += (s, e) => UpdateReportJsonNow();

			m_Logs = new frmFitLog();

			// The fit worker reports progress but can't be cancelled.
			m_FitWorker = new BackgroundWorker { WorkerReportsProgress = true };
			m_FitWorker.DoWork += FitWorker_DoWork;
			m_FitWorker.ProgressChanged += FitWorker_ProgressChanged;
			m_FitWorker.RunWorkerCompleted += FitWorker_RunWorkerCompleted;
			m_MonteCarloWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			m_MonteCarloWorker.DoWork += MonteCarloWorker_DoWork;
			m_MonteCarloWorker.ProgressChanged += MonteCarloWorker_ProgressChanged;
			m_MonteCarloWorker.RunWorkerCompleted += MonteCarloWorker_RunWorkerCompleted;

			// Redraw is false because the axes and data are not set up yet.
			ApplyTheme(TotaChartTheme.Named(TotaAddinSettings.Load(settingsProvider).ChartTheme), false);
			ConfigureAxes();
			ConfigureChartInteraction();
			CreateRecenterButton();
			CreateEventsPanel();
			CreateStarControls();
			CreateFitAtClickMenuItem();
			miShowZeroLevel = new ToolStripMenuItem("Show &Zero Level") { CheckOnClick = true };
			miShowZeroLevel.CheckedChanged += (s, e) =>
			{
				// The comparison skips code-driven changes. LoadData stores m_ShowZeroLevel before
				// it sets Checked, so the two already match and SetShowZeroLevel is not called
				// again.
				if (miShowZeroLevel.Checked != m_ShowZeroLevel)
					SetShowZeroLevel(miShowZeroLevel.Checked, true);
			};
			miFit.DropDownItems.Add(miShowZeroLevel);
			miFitInFrames = new ToolStripMenuItem("Fit in &Frames") { ToolTipText = "Fit against frame numbers rather than the frames' times." };
			miFitInFrames.Click += (s, e) => ChooseFitInFrames(!m_FitInFramesChosen);
			miCustomize = new ToolStripMenuItem("&Customize");
			miCustomize.DropDownItems.Add(miFitInFrames);
			msMain.Items.Add(miCustomize);

			// Must come last: LoadData sets miShowZeroLevel and m_ChkZeroLevel, which have to
			// exist by then.
			LoadData(dataProvider);
		}

		/// <summary>The light curve's data as the first fit, run when the window loads, needs it.</summary>
		private void LoadData(ILightCurveDataProvider dataProvider)
		{
			// A null result becomes an empty array; the out parameter stores the occulted star's
			// object index.
			m_Points = dataProvider.GetOccultedStarFluxPoints(out m_OccultedStarObjectIndex) ?? new FluxPoint[0];
			m_Processing = dataProvider.GetLightCurveProcessing();
			m_Series = m_Processing != null && m_Processing.IsBinned ? IntegratedFluxSeries.FromProcessing(m_Points, m_Processing) : null;
			// One array per comparison star, in the order of m_ComparisonObjectIndexes; a null
			// result becomes an empty array.
			m_ComparisonPoints = m_ComparisonObjectIndexes.Select(i => dataProvider.GetObjectFluxPoints(i) ?? new FluxPoint[0]).ToArray();
			LoadBackgrounds(dataProvider);
			if (m_Points.Length > 0)
			{
				// A binned series supplies its own frame range; otherwise the lowest and highest
				// FrameNo of the raw points are used.
				m_MinFrame = m_Series != null ? m_Series.MinFrameNo : m_Points.Min(p => p.FrameNo);
				m_MaxFrame = m_Series != null ? m_Series.MaxFrameNo : m_Points.Max(p => p.FrameNo);
			}
			if (m_Processing != null && m_Processing.IsNormalised)
			{
				m_NormalisationObjectIndex = m_Processing.NormalisationObjectIndex;
				m_NormalisationMethod = m_Processing.NormalisationMethod;
				string[] names = dataProvider.GetObjectNames() ?? new string[0];
				// An index past the names gives a placeholder: index 5 with three names yields
				// "object 5".
				m_NormalisedBy = m_NormalisationObjectIndex < names.Length ? names[m_NormalisationObjectIndex] : "object " + m_NormalisationObjectIndex;
			}
			// The field is set before the two controls, so the menu handler's guard sees equal
			// values.
			m_ShowZeroLevel = ReadShowZeroLevel(dataProvider);
			miShowZeroLevel.Checked = m_ShowZeroLevel;
			m_ChkZeroLevel.Checked = m_ShowZeroLevel;
		}

		internal static bool IsAnalogueVideoSystem(string videoSystem)
		{
			// Matches by prefix and ignores case: "PAL-B" and "ntsc" count as analogue, "SECAM"
			// and null do not.
			return videoSystem != null && (videoSystem.StartsWith("PAL", StringComparison.OrdinalIgnoreCase)
				|| videoSystem.StartsWith("NTSC", StringComparison.OrdinalIgnoreCase));
		}

		private void frmOccultationFit_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Only the stop flag is set here; closing goes on without waiting for either worker.
			SavePosition();
			if (m_FitWorker.IsBusy || m_MonteCarloWorker.IsBusy)
				m_MonteCarloStopRequested = true;
			if (m_Logs != null && !m_Logs.IsDisposed)
				m_Logs.Close();
		}

		#region Helpers

		private OccultationEventFitResult CurrentFit
		{
			// Null when no event is current.
			get { return m_Current != null ? m_Current.Result : null; }
		}

		private OccultationMonteCarloResult CurrentMonteCarlo
		{
			get { return m_Current != null ? m_Current.MonteCarlo : null; }
		}

		private FluxStatistic SelectedStatistic
		{
			get { return m_Settings.Statistic; }
		}

		/// <summary>The crosshair of Fit at Click; the system cross where the crosshair can't be drawn (under Mono).</summary>
		private Cursor FitAtClickCursor
		{
			get
			{
				// Built once and reused. ApplyTheme clears it, so the next read builds it again in
				// the new selector colour. A null result or either caught exception falls back to
				// the system cross.
				if (m_FitAtClickCursor == null)
				{
					try { m_FitAtClickCursor = CreateCrossCursor(m_SelectorColor); }
					catch (DllNotFoundException) { }
					catch (EntryPointNotFoundException) { }
					if (m_FitAtClickCursor == null)
						m_FitAtClickCursor = Cursors.Cross;
				}
				return m_FitAtClickCursor;
			}
		}

		private void ApplyTheme(TotaChartTheme theme, bool redraw)
		{
			// A theme that takes its colours from Bralador's own settings leaves them empty; the host
			// hands in none, so the system's window colours stand in for them.
			Func<Color, Color, Color> or = (colour, fallback) => colour.IsEmpty ? fallback : colour;
			m_Theme = theme;
			m_BackgroundColor = or(theme.Background, SystemColors.Window);
			m_GridColor = or(theme.Grid, SystemColors.ControlLight);
			// The label colour is moved toward the background by LabelStrength, as Blend shows.
			m_LabelColor = Blend(or(theme.Labels, SystemColors.WindowText), m_BackgroundColor, theme.LabelStrength);
			m_FluxColor = or(theme.Data, SystemColors.WindowText);
			// These four come straight from the theme, with no system-colour fallback.
			m_FitColor = theme.Fit;
			m_OtherFitColor = theme.OtherFit;
			m_TheoreticalColor = theme.Theoretical;
			m_SelectorColor = theme.Selector;
			m_MagnitudeColor = or(theme.Magnitude, SystemColors.GrayText);
			m_DroppedFramesColor = or(theme.DroppedFrames, SystemColors.ControlDark);
			// Only a cursor built here is disposed; the shared system cross is left alone.
			if (m_FitAtClickCursor != null && m_FitAtClickCursor != Cursors.Cross)
				m_FitAtClickCursor.Dispose();
			m_FitAtClickCursor = null;
			// Colours go to the chart before any redraw.
			ApplyColorScheme();
			if (redraw)
				DrawChart();
		}

		private static Color Blend(Color colour, Color background, double amount)
		{
			// Linear mix per channel: amount 1 gives the colour, 0 the background. For R of 0 on a
			// background of 255 with amount 0.6, round(255 − 255 × 0.6) = 102. The result is
			// always opaque.
			Func<int, int, int> mix = (c, b) => (int)Math.Round(b + (c - b) * amount);
			return Color.FromArgb(mix(colour.R, background.R), mix(colour.G, background.G), mix(colour.B, background.B));
		}

		private void UpdateFitInTimeMenu()
		{
			// Once frames are chosen, the item stays enabled, so the choice can be undone even on
			// a curve without frame times.
			miFitInFrames.Checked = m_FitInFramesChosen;
			// Only a light curve with frame times can be fitted in time.
			miFitInFrames.Enabled = m_FitInFramesChosen || m_FitInTime;
		}

		/// <summary>The Customize menu's choice of fitting in frames, kept in the add-in's settings; the light curve is fitted again.</summary>
		private void ChooseFitInFrames(bool inFrames)
		{
			// Ignored while a fit runs or a Monte Carlo run is in the way. The choice is saved,
			// then the timing is applied before the menu reads m_FitInTime.
			if (m_FitWorker.IsBusy || MonteCarloInTheWay())
				return;
			m_FitInFramesChosen = inFrames;
			TotaAddinSettings settings = TotaAddinSettings.Load(SettingsProvider);
			settings.FitInFrames = inFrames;
			settings.Save(SettingsProvider);
			ApplyTiming();
			UpdateFitInTimeMenu();
			StartFreshFit();
		}

		/// <summary>One star's D and R of a double star, with errors of at least half a point.</summary>
		private StarTimes StarTimesOf(DoubleStarFitResult ds, bool starB)
		{
			// Positions are in the fit's x units. An error that is NaN or smaller than half a
			// point is raised to half a point.
			double d = starB ? ds.DB : ds.DA, r = starB ? ds.RB : ds.RA;
			double half = 0.5 * PointWidthX;
			Func<double, double> atLeastHalf = e => double.IsNaN(e) || e < half ? half : e;
			// The span from position − error to position + error is turned into time and halved to
			// get a one-sided error. If that span covers 40 ms, the error is 20 ms before
			// WithReadoutError adjusts it. Abs keeps the span positive either way round.
			Func<double, double, double> errorMs = (position, error) => m_Processing.WithReadoutError(
				Math.Abs((TimeOfPosition(position + error) - TimeOfPosition(position - error)).TotalMilliseconds) / 2);
			return new StarTimes
			{
				DTime = TimeOfPosition(d),
				RTime = TimeOfPosition(r),
				DErrorMs = errorMs(d, atLeastHalf(starB ? ds.DBError : ds.DAError)),
				RErrorMs = errorMs(r, atLeastHalf(starB ? ds.RBError : ds.RAError))
			};
		}

		private DoubleStarFitResult ReportedDoubleStar(FitEvent ev)
		{
			// Returned only when it is active and was computed for the event's current Result,
			// compared by reference, so a double star left over from an earlier fit is not
			// reported.
			return ev != null && ev.DoubleStarActive && ev.DoubleStar != null && ev.DoubleStarFor == ev.Result ? ev.DoubleStar : null;
		}

		private DoubleStarConfidenceResult FinalStarBConfidence(FitEvent ev, DoubleStarFitResult doubleStar)
		{
			if (ev == null || doubleStar == null)
				return null;
			// Null when no confidence was computed, when it belongs to another double-star result,
			// or when it is only an estimate.
			if (ev.StarBConfidence == null || ev.StarBConfidenceFor != doubleStar || ev.StarBConfidenceEstimate)
				return null;
			return ev.StarBConfidence;
		}

		/// <summary>A light-curve time on the day of the predicted event, where there is a prediction.</summary>
		private DateTime OnTheEventsDay(DateTime time)
		{
			// DateTime.MinValue marks a missing time and passes through unchanged.
			if (m_Prediction == null || time == DateTime.MinValue)
				return time;
			return PredictionCheck.OnThePredictionsDay(time, m_Prediction.EventTimeUtc);
		}

		private DateTime? RecordingTimeUtc(int frame)
		{
			// The provider gives DateTime.MinValue for a frame without a time, and that becomes
			// null.
			DateTime time = m_DataProvider.GetTimeForFrame(frame);
			return time == DateTime.MinValue ? (DateTime?)null : OnTheEventsDay(time);
		}

		private static DateTime ToTheSecond(DateTime time)
		{
			// Truncates, not rounds, and keeps the Kind: 12:00:05.9 becomes 12:00:05.
			return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
		}

		private double? TypicalExposureSeconds()
		{
			if (m_Processing == null || !m_Processing.HasFrameTimes)
				return null;
			// The upper median of the positive exposures, scaled by FramesPerFitPoint and rounded
			// to 4 decimals. From [0.02, 0.04, 0.04, 0.08], index 2 gives 0.04; with 4 frames per
			// point that is 0.16 s.
			double[] exposures = m_Processing.FrameExposures.Where(x => x > 0).OrderBy(x => x).ToArray();
			if (exposures.Length == 0)
				return null;
			return Math.Round(exposures[exposures.Length / 2] * FramesPerFitPoint, 4);
		}

		/// <summary>The recording's file format; the host hands in no video file, so it is not known here.</summary>
		private string VideoFileFormat()
		{
			return null;
		}

		/// <summary>The instrumental-delay status as a report token: "ID: Acquisition Delay Applied" gives "AcquisitionDelayApplied".</summary>
		private string InstrumentalDelaysToken()
		{
			// Expects the text to start with "ID: ". Title-casing followed by dropping
			// non-alphanumerics turns "Acquisition & Line Delay Applied" into
			// "AcquisitionLineDelayApplied".
			string status = InstrumentalDelayStatusText.Substring("ID: ".Length);
			return new string(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status)
				.Where(char.IsLetterOrDigit).ToArray());
		}

		private string PredictionSourceToken()
		{
			// Null without a prediction; MyEvents and OwcSearch give the same token, and any other
			// origin gives null.
			if (m_Prediction == null)
				return null;
			switch (m_IdentifiedFrom)
			{
				case IdentifiedFrom.MyEvents:
				case IdentifiedFrom.OwcSearch:
					return "OWC";
				case IdentifiedFrom.Occult:
					return "Occult";
				case IdentifiedFrom.Manual:
					return "Manual";
				default:
					return null;
			}
		}

		private static string BraladorVersion()
		{
			// This is the version of the assembly that holds this form.
			return typeof(frmOccultationFit).Assembly.GetName().Version.ToString();
		}

		private Image CaptureWindow()
		{
			// The bitmap covers the whole window, borders included; the caller owns it.
			var bitmap = new Bitmap(Width, Height);
			DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
			// Mono's DrawToBitmap draws the window without its controls: each is painted over it where it is.
			if (Type.GetType("Mono.Runtime") != null)
				using (Graphics g = Graphics.FromImage(bitmap))
					PaintControls(g, this);
			return bitmap;
		}

		private void PaintControls(Graphics g, Control parent)
		{
			// The last control is the bottom one.
			foreach (Control child in parent.Controls.Cast<Control>().Reverse().Where(c => c.Visible && c.Width > 0 && c.Height > 0))
			{
				// The child's screen position minus the window's screen position gives its offset
				// in the window bitmap.
				Point at = parent.PointToScreen(child.Location) - new Size(Location);
				// Reset for each child, because the translation and clip from earlier children and
				// from recursion would otherwise build up.
				g.ResetTransform();
				g.SetClip(new Rectangle(at, child.Size));
				g.TranslateTransform(at.X, at.Y);
				var paint = new PaintEventArgs(g, new Rectangle(Point.Empty, child.Size));
				InvokePaintBackground(child, paint);
				InvokePaint(child, paint);
				// Children are painted after their parent, so they land on top of it.
				PaintControls(g, child);
			}
		}

		private void RefitBeforeReport()
		{
			// Nothing is submitted here; the user has to submit again once the refit ends.
			lblProgressStatus.Text = "Refitting with the event's details - submit the report again when the fit is done.";
			RunFit();
		}

		private ReportedOccultation ReportedOccultationOf()
		{
			// The recording span comes from the times of the first and last frames; each end is
			// null when its frame has no time.
			DateTime? start = RecordingTimeUtc(m_MinFrame), end = RecordingTimeUtc(m_MaxFrame);
			return new ReportedOccultation
			{
				Title = m_Prediction != null ? m_Prediction.ToString() : m_OwcEvent != null ? m_OwcEvent.ToString() : "Occultation",
				Details = m_OwcEvent != null ? string.Format("{0} occults {1}", m_OwcEvent.Asteroid, m_OwcEvent.Star) : null,
				Url = m_OwcEvent != null && !m_OwcEvent.IsFromOccult && !string.IsNullOrEmpty(m_OwcEvent.Id)
					? ucFitSettings.OWC_EVENT_PAGE_URL + Uri.EscapeDataString(m_OwcEvent.Id) : null,
				OwcEventId = m_OwcEvent != null && !m_OwcEvent.IsFromOccult ? m_OwcEvent.Id : null,
				MyStations = m_OwcEvent != null && !m_OwcEvent.IsFromOccult && !string.IsNullOrEmpty(m_OwcEvent.Id) ? LookUpMyStations(m_OwcEvent.Id) : null,
				RecordingStartUtc = start,
				RecordingEndUtc = end,
				RecordingStart = start.HasValue ? start.Value.ToString("yyyy-MM-dd HH:mm:ss") + " UT" : null,
				RecordingEnd = end.HasValue ? end.Value.ToString("yyyy-MM-dd HH:mm:ss") + " UT" : null,
				PredictedDropFraction = PredictedDropFraction(),
				Prediction = m_Prediction
			};
		}

		/// <summary>
		/// Only successful fits are reported, but Number comes from the position in the full list,
		/// so the numbers can have gaps.
		/// </summary>
		private IList<ReportedEvent> ReportedEvents()
		{
			var events = new List<ReportedEvent>();
			for (int i = 0; i < m_Events.Count; i++)
			{
				FitEvent ev = m_Events[i];
				if (ev.Result == null || !ev.Result.Success)
					continue;
				EventTimeInfo t = ForEvent(ev, () => ComputeEventTimes());
				Color colour = Color.Empty;
				string meaning = null;
				string verdict = ForEvent(ev, () => FormatVerdict(ev.Result, ev.ShortEventTest, PredictionCheckOf(ev), out colour, out meaning));
				// Duration runs from D to R in seconds; errors are stored in milliseconds and
				// divided by 1000 for the report.
				double duration = (t.RTime - t.DTime).TotalSeconds;
				events.Add(new ReportedEvent
				{
					Number = i + 1,
					DTimeUtc = OnTheEventsDay(t.DTime),
					RTimeUtc = OnTheEventsDay(t.RTime),
					DTime = FormatTimeWithError(t.DTime, t.DErrorMs / 1000),
					RTime = FormatTimeWithError(t.RTime, t.RErrorMs / 1000),
					DErrorSeconds = t.DErrorMs / 1000,
					RErrorSeconds = t.RErrorMs / 1000,
					DurationSeconds = duration,
					Duration = string.Format("{0:0.000} s", duration),
					Verdict = verdict,
					VerdictColour = colour,
					HighConfidence = ev.Result.Verdict >= OccultationEventVerdict.HighConfidence,
					Possible = ev.Result.Verdict == OccultationEventVerdict.Marginal,
					Doubtful = ev.Result.Verdict < OccultationEventVerdict.Marginal,
					Confident = ev.Result.Verdict >= OccultationEventVerdict.HighConfidence,
					TestFailed = ev.ShortEventTest != null && ev.ShortEventTest.Completed && (ev.ShortEventTest.Verdict == ShortEventTestVerdict.Noise || ev.ShortEventTest.Verdict == ShortEventTestVerdict.Fail),
					FromPoint = ev.Result.IngressFrameNo,
					ToPoint = ev.Result.EgressFrameNo,
					UserSelected = ev.UserAdded
				});
			}
			return events;
		}

		private ReportedOccultationChange ChangeReportedEvent(IWin32Window owner)
		{
			// The prediction is kept beforehand so a change can be detected. The result is null if
			// identification fails or leaves no prediction. A refit is asked for only when a
			// different prediction object was chosen and the edge model is Physical.
			OccelmntPrediction before = m_Prediction;
			if (!IdentifyEventWithApiKey(owner) || m_Prediction == null)
				return null;
			return new ReportedOccultationChange
			{
				Occultation = ReportedOccultationOf(),
				RefitNeeded = !ReferenceEquals(before, m_Prediction) && m_Settings.EdgeModel == EdgeModelChoice.Physical
			};
		}

		#endregion
	}
}
