/*
 * A WinForms panel that collects the settings for fitting an occultation light curve and reports
 * changes through events, leaving the fitting and reporting to its host. The settings are the edge
 * model, the optional camera, the short event test's running average and comparison stars, and the
 * physical model's event inputs; report buttons sit below them. The m_Loading flag is shared by
 * the constructor, the programmatic setters and the handlers, and it stops SettingsChanged and the
 * test's events while values are set from code. LayoutControls restacks the boxes from the top
 * whenever the model, the fixed-model state, the test's visibility or the comparison stars change,
 * while the buttons keep a fixed top.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
    /// <summary>
    /// Builds every control once, in the constructor; the public setters only change values,
    /// visibility and layout afterwards.
    /// </summary>
    internal class ucFitSettings
        : UserControl
    {
        /// <summary>
        /// Raised on every change of the camera selection, including SelectCamera's, because this
        /// handler doesn't check m_Loading; the initial selection in the constructor happens before
        /// the handler is attached.
        /// </summary>
        public event EventHandler CameraChanged;
        public event EventHandler UpdateReportJsonClicked;
        public event EventHandler SaveJsonClicked;
        /// <summary>
        /// Raised only through OnSettingsChanged, so it stays silent while m_Loading is set.
        /// </summary>
        public event EventHandler SettingsChanged;
    public event EventHandler SubmitReportClicked;
    public event EventHandler IdentifyEventClicked;

        /// <summary>
        /// Used for both the text and the border of the Update Report JSON button.
        /// </summary>
        private static readonly Color ADMIN_ORANGE = Color.FromArgb(178, 80, 0);
        private readonly ComboBox m_CbxModel;
        private readonly GroupBox m_GrpPhysical;
        private readonly Label m_LblCamera;
        /// <summary>
        /// True whenever cameraModels was non-null; it decides whether LayoutControls reserves the
        /// 44-pixel camera row.
        /// </summary>
        private readonly bool m_ShowCamera;
        private readonly GroupBox m_GrpSte;
        private readonly Label m_LblRunningAverage;
        private readonly ComboBox m_CbxRunningAverage;
        /// <summary>
        /// Changed only by ShowShortEventTestRunningAverage; LayoutControls copies it to the
        /// visibility of the test group.
        /// </summary>
        private bool m_ShowRunningAverage;
        public event EventHandler ShortEventTestRunningAverageChanged;
        public event EventHandler ShortEventTestComparisonsChanged;

        private readonly Label m_LblCompStars;
        private readonly List<CheckBox> m_CompStarChecks = new List<CheckBox>();
        /// <summary>
        /// The choices offered in the running-average box, in this order; 25 is preselected and is
        /// also the fallback of ShortEventTestRunningAverage.
        /// </summary>
        public static readonly int[] SHORT_EVENT_TEST_RUNNING_AVERAGES = { 9, 17, 25, 33, 41, 49, 57 };
        /// <summary>
        /// No control here shows this value; it is set through Statistic, which raises
        /// SettingsChanged only when the value differs.
        /// </summary>
        private FluxStatistic m_Statistic = FluxStatistic.Median;
        private readonly NumericUpDown m_NudDistance;
        private readonly NumericUpDown m_NudShadowSpeed;
        private readonly NumericUpDown m_NudAsteroidDiameter;
        private readonly NumericUpDown m_NudStarDiameter;
        private readonly ComboBox m_CbxCamera;
        private readonly Label m_LblCameraName;
        /// <summary>
        /// True when the camera is locked or the recorded name matched a listed camera; the
        /// dropdown is then hidden and m_LblCameraName shows the name instead.
        /// </summary>
        private readonly bool m_CameraIsFixed;
        private readonly bool m_CameraIsLocked;
        /// <summary>
        /// Non-null only when cameras are listed, a name was recorded, none of them matches it
        /// (trimmed, case-insensitive) and the camera isn't locked; DrawCameraItem paints it red
        /// and UnmatchedRecordedCameraSelected compares against it.
        /// </summary>
        private readonly string m_UnmatchedRecordedCamera;
        private readonly Button m_BtnSubmitReport;
        private readonly Button m_BtnIdentifyEvent;
        // OccRep admins only: edits the report file beside the light curve.
        private readonly Button m_BtnUpdateReportJson;
        private readonly Button m_BtnSaveJson;
        private readonly LinkLabel m_LnkOwcEvent;
        /// <summary>
        /// The event id is escaped with Uri.EscapeDataString before it is appended to this URL.
        /// </summary>
        // The site of OccultWatcherCloud.URL_SETTING when it is set (a stand-in on this machine).
        internal static string OWC_EVENT_PAGE_URL
        {
            // When the variable named by URL_SETTING is unset or blank the fixed base is used,
            // otherwise the base is built from OccultWatcherCloud.Site; either way the result ends
            // with a slash, ready for the escaped id.
            get { return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(OccultWatcherCloud.URL_SETTING)) ? "https://cloud.occultwatcher.net/event/" : OccultWatcherCloud.Site + "event/"; }
        }
        /// <summary>
        /// Remembers the last SetSubmitReportButton call, so SetSettingsEnabled can turn the submit
        /// and save buttons back on only when they were allowed.
        /// </summary>
        private bool m_CanSubmitReport;
        /// <summary>
        /// While true, OnSettingsChanged and the running-average and comparison handlers return
        /// without raising anything.
        /// </summary>
        private bool m_Loading;
        /// <summary>
        /// The report buttons' fixed top; the control's height is this plus two 27-pixel rows, 402
        /// pixels.
        /// </summary>
        private const int BUTTONS_TOP = 348;
        private const int LEFT = 5;
        private const string CAMERA_NOT_SPECIFIED = "(not specified)";
        private readonly ToolTip m_ToolTip;
        /// <summary>
        /// LayoutControls moves everything below the physical group down by this height plus 8,
        /// which is 184 pixels.
        /// </summary>
        private const int PHYSICAL_GROUP_HEIGHT = 176;
        private const int SHORT_EVENT_TEST_GROUP_HEIGHT = 74;
        /// <summary>
        /// When true, LayoutControls starts the stack at y 6 instead of 36, taking the place of the
        /// hidden model row.
        /// </summary>
        private bool m_ModelFixed;
        private readonly Label m_LblModel;

        // Tooltip of the model box.
        private const string MODEL_HINT =
            "How D and R are fitted. Single-Auto uses\n" +
            "stellar diameter or diffraction only when the\n" +
            "data clearly need it; the others force that\n" +
            "model. Physical is diffraction and the star's\n" +
            "size together, as the event details predict.";

        // The order matches the combo box items.
        private static readonly EdgeModelChoice[] MODEL_CHOICES =
        {
            EdgeModelChoice.Single, EdgeModelChoice.Physical, EdgeModelChoice.Instant,
            EdgeModelChoice.StellarDiameter, EdgeModelChoice.Diffraction
        };

        /// <summary>
        /// Parallel to MODEL_CHOICES: the combo box index picks the entry of MODEL_CHOICES in
        /// EdgeModel and SetEdgeModel.
        /// </summary>
        private static readonly string[] MODEL_NAMES =
        {
            "Single-Auto", "Physical", "Instant", "Stellar Diameter", "Diffraction"
        };

        // Initial values of the event inputs.
        private static readonly decimal DEFAULT_DISTANCE_AU = 2.0m;
        /// <summary>
        /// Each default lies within its input's range in AddPhysicalInput; the 0 star diameter is
        /// that input's minimum.
        /// </summary>
        private static readonly decimal DEFAULT_SHADOW_SPEED_KM_PER_SEC = 10m;
        private static readonly decimal DEFAULT_ASTEROID_DIAMETER_KM = 50m;
        private static readonly decimal DEFAULT_STAR_DIAMETER_MAS = 0m;

        #region Constructor

        /// <summary>
        /// cameraModels null hides the camera row completely; recordedCamera is the name from the
        /// light curve, rememberedCamera the earlier choice, and cameraChangeable false locks the
        /// camera. For example, with a list of "Cam A" and "Cam B" and a recorded " cam a ", the
        /// box selects "Cam A" and the camera becomes fixed; a recorded "Cam X" that is unlocked is
        /// added at index 1 and flagged instead.
        /// </summary>
        public ucFitSettings(string[] cameraModels, string recordedCamera, string rememberedCamera, bool cameraChangeable)
        {
            // Kept true until the end of the constructor, so setting the initial values raises no
            // events.
            m_Loading = true;
            bool showCamera = cameraModels != null;
            m_ShowCamera = showCamera;

            var lblModel = new Label
            {
                Text = "Model",
                Location = new Point(LEFT, 10),
                AutoSize = true
            };
            m_LblModel = lblModel;

            m_CbxModel = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(45, 6),
                Size = new Size(130, 21)
            };
            m_CbxModel.Items.AddRange(MODEL_NAMES);
            // Single-Auto is the starting model; the handler that raises SettingsChanged is
            // attached only later.
            m_CbxModel.SelectedIndex = 0;

            var lblCamera = new Label
            {
                Text = "Camera",
                AutoSize = true,
                Visible = showCamera
            };
            m_LblCamera = lblCamera;

            m_CbxCamera = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(170, 21),
                // Wide enough for full camera names; the name still ellipsizes when the
                // combo itself is that narrow.
                DropDownWidth = 260,
                Visible = showCamera,
                DrawMode = DrawMode.OwnerDrawFixed
            };
            // Unmatched names draw in red: flagged, still chosen.
            m_CbxCamera.DrawItem += DrawCameraItem;
            // The placeholder always sits at index 0: CameraModel maps it to null and SelectCamera
            // skips it.
            m_CbxCamera.Items.Add(CAMERA_NOT_SPECIFIED);

            // A camera can be chosen unless the observation leaves no choice to make.
            m_CameraIsLocked = !cameraChangeable;
            bool haveRecorded = !string.IsNullOrEmpty(recordedCamera);
            // Returns the list's own spelling, so a selection shows the listed name rather than
            // the recorded one.
            string exactMatch = showCamera && haveRecorded
                ? cameraModels.FirstOrDefault(c => string.Equals(c.Trim(), recordedCamera.Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            // A locked camera never counts as unmatched, so a locked, unlisted name is shown as
            // the fixed camera without the red flag.
            if (showCamera && haveRecorded && exactMatch == null && !m_CameraIsLocked)
            {
                m_UnmatchedRecordedCamera = recordedCamera;
            }

            // Fixed when the camera is locked, or when the recorded name is in the list.
            m_CameraIsFixed = m_CameraIsLocked || (haveRecorded && m_UnmatchedRecordedCamera == null);

            string cameraToSelect = CAMERA_NOT_SPECIFIED;
            if (showCamera)
            {
                if (haveRecorded && exactMatch == null)
                {
                    m_CbxCamera.Items.Add(recordedCamera);
                }
                m_CbxCamera.Items.AddRange(cameraModels);

                // True for a listed match and also for a locked camera with an unlisted name,
                // since m_UnmatchedRecordedCamera stays null when locked; the box then selects the
                // list's spelling or the recorded name.
                if (haveRecorded && m_UnmatchedRecordedCamera == null)
                {
                    cameraToSelect = exactMatch ?? recordedCamera;
                }
                else if (!m_CameraIsLocked)
                {
                    // The camera chosen before, if it is still listed; otherwise the unmatched
                    // recorded name when nothing was remembered.
                    string remembered = string.IsNullOrEmpty(rememberedCamera)
                        ? null
                        : cameraModels.FirstOrDefault(c => string.Equals(c.Trim(), rememberedCamera.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (remembered != null)
                    {
                        cameraToSelect = remembered;
                    }
                    else if (m_UnmatchedRecordedCamera != null && rememberedCamera == null)
                    {
                        cameraToSelect = m_UnmatchedRecordedCamera;
                    }
                }
            }
            // Every possible value of cameraToSelect has been added to Items above, so this
            // selection always finds its item.
            m_CbxCamera.SelectedItem = cameraToSelect;
            m_CbxCamera.Enabled = !m_CameraIsFixed;
            // The fixed label and the dropdown share one position, and only one of them is visible
            // at a time.
            m_CbxCamera.Visible = showCamera && !m_CameraIsFixed;

            // Shows the camera name in the dropdown's place when the camera is fixed.
            m_LblCameraName = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Size = new Size(170, 18),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Text = cameraToSelect,
                Visible = showCamera && m_CameraIsFixed
            };

            // Attached after the initial selection, so building the control raises no
            // CameraChanged.
            m_CbxCamera.SelectedIndexChanged += (s, e) =>
            {
                CameraChanged?.Invoke(this, EventArgs.Empty);
            };

            // Takes the focus off the combo once a choice is committed.
            m_CbxCamera.SelectionChangeCommitted += (s, e) =>
                BeginInvoke(new Action(() =>
                {
                    // BeginInvoke runs this after the commit has been handled, and focus is
                    // cleared only if the combo still holds it.
                    Form form = FindForm();
                    if (form != null && m_CbxCamera.Focused)
                    {
                        form.ActiveControl = null;
                    }
                }));

            // "Short Event Test" group: the running average and, once the test has run,
            // the comparison stars.
            m_GrpSte = new GroupBox
            {
                Text = "STE",
                Size = new Size(170, SHORT_EVENT_TEST_GROUP_HEIGHT),
                Visible = false
            };

            m_LblRunningAverage = new Label
            {
                Text = "Running Avg.",
                AutoSize = true,
                Location = new Point(8, 22)
            };

            m_CbxRunningAverage = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(52, 21),
                Location = new Point(110, 18)
            };
            foreach (int average in SHORT_EVENT_TEST_RUNNING_AVERAGES)
            {
                m_CbxRunningAverage.Items.Add(average);
            }
            // The boxed 25 equals the boxed item added above, so this selects it; m_Loading keeps
            // the handler below quiet.
            m_CbxRunningAverage.SelectedItem = 25;
            m_CbxRunningAverage.SelectedIndexChanged += (s, e) =>
            {
                if (!m_Loading)
                {
                    ShortEventTestRunningAverageChanged?.Invoke(this, EventArgs.Empty);
                }
            };

            m_LblCompStars = new Label
            {
                Text = "Comps Used",
                AutoSize = true,
                Location = new Point(8, 48)
            };

            // The comparison star check boxes are added to this group later, by
            // SetShortEventTestComparisons.
            m_GrpSte.Controls.Add(m_LblRunningAverage);
            m_GrpSte.Controls.Add(m_CbxRunningAverage);
            m_GrpSte.Controls.Add(m_LblCompStars);

            m_GrpPhysical = new GroupBox
            {
                Text = "Event (Physical Model)",
                Size = new Size(170, PHYSICAL_GROUP_HEIGHT),
                Visible = false
            };
            // The event details' values as labelled inputs; the star diameter is optional.
            m_NudDistance = AddPhysicalInput(0, "Distance", "AU", DEFAULT_DISTANCE_AU,
                new decimal(1, 0, 0, false, 2), new decimal(200), 3, new decimal(0.1));
            m_NudShadowSpeed = AddPhysicalInput(1, "Speed", "km/s", DEFAULT_SHADOW_SPEED_KM_PER_SEC,
                new decimal(0.1), new decimal(200), 2, new decimal(0.5));
            m_NudAsteroidDiameter = AddPhysicalInput(2, "Ast. Diam", "km", DEFAULT_ASTEROID_DIAMETER_KM,
                0, new decimal(5000), 1, 1);
            m_NudStarDiameter = AddPhysicalInput(3, "Star Diam", "mas", DEFAULT_STAR_DIAMETER_MAS,
                0, new decimal(50), 3, new decimal(0.01));

            // Link to the event on OWC, shown when the event has an OWC id.
            m_LnkOwcEvent = new LinkLabel
            {
                Text = "View event on OWC",
                Location = new Point(8, 124),
                Size = new Size(154, 15),
                Visible = false
            };
            m_BtnIdentifyEvent = new Button
            {
                Text = "Identify Event...",
                Location = new Point(8, 142),
                Size = new Size(154, 23)
            };
            m_GrpPhysical.Controls.Add(m_LnkOwcEvent);
            m_GrpPhysical.Controls.Add(m_BtnIdentifyEvent);

            int btnTop = BUTTONS_TOP;

            m_BtnSubmitReport = new Button
            {
                Text = "Submit Report",
                Location = new Point(LEFT, btnTop),
                Size = new Size(170, 23),
                Enabled = false
            };

            // Shares the row at btnTop + 27 with the Save JSON button; ArrangeReportJsonButtons
            // splits the row when both are visible.
            m_BtnUpdateReportJson = new Button
            {
                Text = "Update Report JSON",
                Location = new Point(LEFT, btnTop + 27),
                Size = new Size(170, 23),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 246, 236),
                ForeColor = ADMIN_ORANGE,
                Font = new Font(Font, FontStyle.Bold),
                UseVisualStyleBackColor = false,
                Visible = false
            };
            m_BtnUpdateReportJson.FlatAppearance.BorderColor = ADMIN_ORANGE;
            m_BtnUpdateReportJson.FlatAppearance.BorderSize = 2;
            m_BtnUpdateReportJson.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 232, 208);
            m_BtnUpdateReportJson.FlatAppearance.MouseDownBackColor = Color.FromArgb(255, 216, 180);

            m_BtnSaveJson = new Button
            {
                Text = "Save JSON",
                Location = new Point(LEFT, btnTop + 27),
                Size = new Size(170, 23),
                // The image, if any, is set by SetSaveJsonButton.
                ImageAlign = ContentAlignment.MiddleCenter,
                TextAlign = ContentAlignment.MiddleCenter,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Enabled = false,
                Visible = false
            };

            Controls.Add(lblModel);
            Controls.Add(m_CbxModel);
            Controls.Add(m_CbxCamera);
            Controls.Add(m_LblCameraName);
            Controls.Add(lblCamera);
            Controls.Add(m_GrpSte);
            Controls.Add(m_GrpPhysical);
            Controls.Add(m_BtnSubmitReport);
            Controls.Add(m_BtnUpdateReportJson);
            Controls.Add(m_BtnSaveJson);
            // 186 wide and 348 + 54 = 402 high, which leaves room for the two button rows.
            Size = new Size(186, btnTop + 27 + 27);

            // With the initial Single-Auto model the physical group stays hidden and the stack
            // starts at y 36.
            LayoutControls();
            // Keeps the camera label behind the fields.
            lblCamera.SendToBack();

            // Tooltips for the controls, set up once all controls exist.
            var toolTip = new ToolTip { AutoPopDelay = 15000 };
            toolTip.SetToolTip(m_CbxModel, MODEL_HINT);
            toolTip.SetToolTip(m_NudDistance, "Distance to the asteroid. With the shadow\n" +
                "speed it sets how long the light takes to\n" +
                "fade at the edge of the shadow.");
            toolTip.SetToolTip(m_NudShadowSpeed, "Speed of the asteroid's shadow over the\n" +
                "observer.");
            toolTip.SetToolTip(m_NudAsteroidDiameter, "Diameter of the asteroid, 0 when not known.\n" +
                "Compared with the length of the chord it\n" +
                "gives the limb's angle a round body would\n" +
                "have there - the predicted tau. It doesn't\n" +
                "limit the fit: a real limb can be inclined\n" +
                "any way where the star goes in and out.");
            toolTip.SetToolTip(m_NudStarDiameter, "Angular diameter of the star, 0 when not\n" +
                "known (taken as a point source).");
            // The tip depends on whether the light curve names the camera.
            toolTip.SetToolTip(m_LblCameraName, haveRecorded
                ? "The camera the video was recorded with, as the\n" +
                  "light curve file names it."
                : "The camera can't be chosen: the light curve's\n" +
                  "times already have their instrumental delays\n" +
                  "(or need none).");
            toolTip.SetToolTip(m_CbxCamera,
                "The camera the video was recorded with. When the\n" +
                "light curve's times have no instrumental delays\n" +
                "(ID: Not Applied), the chosen camera's delays are\n" +
                "applied to the event times by TOTA. It doesn't\n" +
                "change the fit. Not changeable when the delays\n" +
                "are already applied or not needed.");
            toolTip.SetToolTip(m_LblCompStars,
                "The comparison stars, by their number in the light\n" +
                "curve, whose drops count against the event. Ticked\n" +
                "when 0.2-5x the target's brightness; tick or untick\n" +
                "to override. TOTA's method leaves out the\n" +
                "normalisation star (AOTA's keeps it, as AOTA does).\n" +
                "Changing them runs the test again.");
            toolTip.SetToolTip(m_CbxRunningAverage,
                "The running mean, in data points, the STE test\n" +
                "takes each star's drops from. It doesn't change\n" +
                "the fit.");
            toolTip.SetToolTip(m_BtnSubmitReport,
                "Submit the report of the current fit: checks\n" +
                "what a report needs, asks for your observer\n" +
                "details and equipment, saves the event times\n" +
                "report next to the light curve file and sends\n" +
                "the report (Australasia: to OccRep).");
            toolTip.SetToolTip(m_BtnIdentifyEvent,
                "Look up which event this is in OccultWatcher\n" +
                "Cloud, for the event details above.");
            toolTip.SetToolTip(m_BtnUpdateReportJson,
                "OccRep admins: view and edit the report file\n" +
                "beside the light curve (its Occult section),\n" +
                "with what changed since in the fit flagged,\n" +
                "and save it.");
            toolTip.SetToolTip(m_BtnSaveJson,
                "Reviewers: save the events you choose as a report\n" +
                "file of its own, based on the observer's report.\n" +
                "Nothing is sent.");
            // Kept for SetOwcEvent and SetShortEventTestComparisons, which add tips after
            // construction.
            m_ToolTip = toolTip;

            // A fit changes when the model or a parameter
            // changes; the camera notifies through CameraChanged, handled by the page.
            m_CbxModel.SelectedIndexChanged += (s, e) =>
            {
                // The layout runs first, so the physical group is shown or hidden before listeners
                // react; a model set through SetEdgeModel still gets the layout while
                // OnSettingsChanged stays silent.
                LayoutControls();
                OnSettingsChanged();
            };
            // The check below reads the current model, so edits made while another model is chosen
            // raise nothing.
            foreach (var nud in new[] { m_NudDistance, m_NudShadowSpeed, m_NudAsteroidDiameter, m_NudStarDiameter })
            {
                nud.ValueChanged += (s, e) =>
                {
                    // The inputs' values only matter to a physical fit.
                    if (EdgeModel == EdgeModelChoice.Physical)
                    {
                        OnSettingsChanged();
                    }
                };
            }

            m_BtnSubmitReport.Click += (s, e) => SubmitReportClicked?.Invoke(this, EventArgs.Empty);
            m_BtnUpdateReportJson.Click += (s, e) => UpdateReportJsonClicked?.Invoke(this, EventArgs.Empty);
            m_BtnSaveJson.Click += (s, e) => SaveJsonClicked?.Invoke(this, EventArgs.Empty);

            m_LnkOwcEvent.LinkClicked += (s, e) =>
            {
                // The Tag holds the page address set by SetOwcEvent, or null when no event page is
                // available.
                string url = m_LnkOwcEvent.Tag as string;
                if (url == null) return;
                // A failure to open the page is only written to the trace; the link is then not
                // marked as visited.
                try { Process.Start(url); m_LnkOwcEvent.LinkVisited = true; }
                catch (Exception ex) { Trace.WriteLine(ex); }
            };
            m_BtnIdentifyEvent.Click += (s, e) => IdentifyEventClicked?.Invoke(this, EventArgs.Empty);

            m_Loading = false;
        }

        // Shows the link to the event's OWC page when the event has an OWC id not taken from Occult.
        public void SetOwcEvent(OwcEvent owcEvent)
        {
            // The link needs an event that has a non-empty id and isn't taken from Occult.
            bool show = owcEvent != null && !owcEvent.IsFromOccult && !string.IsNullOrEmpty(owcEvent.Id);
            m_LnkOwcEvent.Visible = show;
            // The id is escaped, so any characters it contains stay inside the address path.
            m_LnkOwcEvent.Tag = show ? OWC_EVENT_PAGE_URL + Uri.EscapeDataString(owcEvent.Id) : null;
            // Cleared so a newly set event doesn't show as already visited.
            m_LnkOwcEvent.LinkVisited = false;
            m_ToolTip.SetToolTip(m_LnkOwcEvent, show ? $"{owcEvent}\nOWC event {owcEvent.Id}" : null);
        }

        // Buttons below the settings: top at a fixed Y so they don't move
        // when the box arrangement above them changes.
        private void LayoutControls()
        {
            // Stacks the groups from the top. For example, with a visible model box, the Physical
            // model and cameras shown: the physical group sits at 36, the camera row at 220, and
            // the test group at 264; with 74 pixels of stars it ends at 338, just above
            // BUTTONS_TOP.
            bool physical = EdgeModel == EdgeModelChoice.Physical;
            int y = m_ModelFixed ? 6 : 36;
            m_GrpPhysical.Location = new Point(LEFT, y);
            m_GrpPhysical.Visible = physical;
            if (physical)
            {
                y += PHYSICAL_GROUP_HEIGHT + 8;
            }

            if (m_ShowCamera)
            {
                m_LblCamera.Location = new Point(LEFT, y - 2);
                m_CbxCamera.Location = new Point(LEFT, y + 14);
                m_LblCameraName.Location = new Point(LEFT, y + 15);
                y += 44;
            }

            // The group is taller once comparison stars are shown.
            bool haveStars = m_CompStarChecks.Count > 0;
            m_GrpSte.Location = new Point(LEFT, y);
            // With no comparison stars only the running-average row is shown, so 48 pixels are
            // enough.
            m_GrpSte.Height = haveStars ? SHORT_EVENT_TEST_GROUP_HEIGHT : 48;
            m_GrpSte.Visible = m_ShowRunningAverage;
            m_LblCompStars.Visible = haveStars;
            // The first box starts 2 pixels right of the label's preferred width, which is
            // measured even while the label is hidden.
            int sx = m_LblCompStars.Left + m_LblCompStars.PreferredWidth + 2;
            for (int i = 0; i < m_CompStarChecks.Count; i++)
            {
                // The check boxes follow the label in one row.
                m_CompStarChecks[i].Location = new Point(sx, 46);
                sx += m_CompStarChecks[i].PreferredSize.Width;
            }
        }

        /// <summary>
        /// The three arrays are parallel by index: ticked must be at least as long as
        /// objectNumbers, and toolTips may be null or hold null entries. The old check boxes are
        /// removed and disposed first, so an empty array shrinks the group back to 48 pixels.
        /// </summary>
        public void SetShortEventTestComparisons(int[] objectNumbers, bool[] ticked, string[] toolTips)
        {
            foreach (CheckBox c in m_CompStarChecks)
            {
                m_GrpSte.Controls.Remove(c);
                c.Dispose();
            }
            m_CompStarChecks.Clear();
            for (int i = 0; i < objectNumbers.Length; i++)
            {
                // Checked is set before the handler is attached, so creating a box raises no
                // event.
                var chk = new CheckBox
                {
                    Text = objectNumbers[i].ToString(),
                    AutoSize = true,
                    Checked = ticked[i]
                };
                chk.CheckedChanged += (s, e) =>
                {
                    // Outside loading, each user tick raises ShortEventTestComparisonsChanged once
                    // for the box it changes.
                    if (!m_Loading)
                    {
                        ShortEventTestComparisonsChanged?.Invoke(this, EventArgs.Empty);
                    }
                };
                if (toolTips != null && toolTips[i] != null)
                {
                    m_ToolTip.SetToolTip(chk, toolTips[i]);
                }
                m_CompStarChecks.Add(chk);
                m_GrpSte.Controls.Add(chk);
            }
            LayoutControls();
        }

        public bool[] ShortEventTestComparisonsTicked
        {
            // In the same order as the objectNumbers of the last SetShortEventTestComparisons
            // call; empty before the first call.
            get { return m_CompStarChecks.Select(c => c.Checked).ToArray(); }
        }

        public void ShowShortEventTestRunningAverage(bool show)
        {
            // Returns early on an unchanged value, so repeated calls don't redo the layout.
            if (m_ShowRunningAverage == show)
            {
                return;
            }
            m_ShowRunningAverage = show;
            LayoutControls();
        }

        public int ShortEventTestRunningAverage
        {
            // Returns 25 when nothing is selected, the same value the constructor preselects.
            get { return m_CbxRunningAverage.SelectedItem is int ? (int)m_CbxRunningAverage.SelectedItem : 25; }
        }

        /// <summary>
        /// Paints a camera item; an unmatched name (the recorded one or none) draws in red.
        /// </summary>
        private void DrawCameraItem(object sender, DrawItemEventArgs e)
        {
            // Unselected list items get the look's paper colour when a look is applied,
            // otherwise the window colour.
            if ((e.State & DrawItemState.ComboBoxEdit) == 0 && (e.State & DrawItemState.Selected) == 0)
            {
                using (var background = new SolidBrush(BraladorLook.IsApplied ? BraladorLook.Steel.Paper : SystemColors.Window))
                {
                    e.Graphics.FillRectangle(background, e.Bounds);
                }
            }
            else
            {
                e.DrawBackground();
            }

            // Index -1, when there is no item to paint, gets only the background and the focus
            // rectangle.
            if (e.Index >= 0)
            {
                string text = (m_CbxCamera.Items[e.Index] as string) ?? string.Empty;
                bool highlighted = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                // Order of precedence: grey when disabled, the highlight colour on a selected list
                // item, then red for the placeholder or the unmatched name, otherwise normal text.
                Color color;
                if (!m_CbxCamera.Enabled)
                {
                    color = SystemColors.GrayText;
                }
                else if (highlighted)
                {
                    color = SystemColors.HighlightText;
                }
                else if (text == CAMERA_NOT_SPECIFIED || (m_UnmatchedRecordedCamera != null && text == m_UnmatchedRecordedCamera))
                {
                    color = Color.Red;
                }
                else
                {
                    color = SystemColors.ControlText;
                }

                // NoPrefix keeps an '&' in a camera name literal, and EndEllipsis shortens names
                // wider than the box.
                TextRenderer.DrawText(e.Graphics, text, e.Font, e.Bounds, color,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Adds a labelled input row to the event group: a label, a numeric box at a fixed
        /// column, and the unit.
        /// </summary>
        private NumericUpDown AddPhysicalInput(int row, string label, string unit, decimal value,
            decimal minimum, decimal maximum, int decimalPlaces, decimal increment)
        {
            // Rows are 25 pixels apart from y 22. Value is set after Minimum and Maximum because
            // the initialiser runs in the order written and NumericUpDown rejects a Value outside
            // its current range.
            int y = 22 + row * 25;
            var nud = new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = decimalPlaces,
                Increment = increment,
                Value = value,
                Location = new Point(68, y),
                Size = new Size(60, 20)
            };

            m_GrpPhysical.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(8, y + 3),
                AutoSize = true
            });
            m_GrpPhysical.Controls.Add(nud);
            m_GrpPhysical.Controls.Add(new Label
            {
                Text = unit,
                Location = new Point(132, y + 3),
                AutoSize = true
            });

            return nud;
        }

        public PhysicalEdgeParameters GetPhysicalParameters()
        {
            // Reads the boxes as they are; each value was already kept within its range and
            // decimal places by the control.
            return new PhysicalEdgeParameters
            {
                AsteroidDistanceAU = (double)m_NudDistance.Value,
                ShadowSpeedKmPerSec = (double)m_NudShadowSpeed.Value,
                AsteroidDiameterKm = (double)m_NudAsteroidDiameter.Value,
                StarDiameterMas = (double)m_NudStarDiameter.Value
            };
        }

        /// <summary>
        /// Sets the inputs without raising SettingsChanged. Returns true when any value
        /// changed.
        /// </summary>
        public bool SetPhysicalParameters(double distanceAU, double shadowSpeedKmPerSec,
            double asteroidDiameterKm, double starDiameterMas)
        {
            bool changed = false;
            // Saving and restoring the flag keeps an enclosing loading state intact; meanwhile the
            // ValueChanged handlers reach OnSettingsChanged, which returns early.
            bool wasLoading = m_Loading;
            m_Loading = true;
            try
            {
                // The |= operator on bool evaluates both sides, so all four inputs are set even
                // after one has changed.
                changed |= SetValue(m_NudDistance, distanceAU);
                changed |= SetValue(m_NudShadowSpeed, shadowSpeedKmPerSec);
                changed |= SetValue(m_NudAsteroidDiameter, asteroidDiameterKm);
                changed |= SetValue(m_NudStarDiameter, starDiameterMas);
            }
            finally
            {
                m_Loading = wasLoading;
            }
            return changed;
        }

        private static bool SetValue(NumericUpDown nud, double value)
        {
            // Clamps the value to the box's range and rounds it to its decimal places (Math.Round
            // on decimal rounds half to even). For example, 250 AU becomes 200.000 and a star of
            // 0.0234 mas becomes 0.023.
            decimal rounded = Math.Round((decimal)Math.Max((double)nud.Minimum, Math.Min((double)nud.Maximum, value)), nud.DecimalPlaces);
            if (nud.Value == rounded)
            {
                return false;
            }
            nud.Value = rounded;
            return true;
        }

        public FluxStatistic Statistic
        {
            get { return m_Statistic; }
            set
            {
                // An unchanged value raises nothing.
                if (m_Statistic == value)
                {
                    return;
                }
                m_Statistic = value;
                OnSettingsChanged();
            }
        }

        /// <summary>
        /// True when the camera can still be chosen - the cameras are listed and the
        /// observation leaves the question open.
        /// </summary>
        public bool CameraCanBeChosen
        {
            get { return m_ShowCamera && !m_CameraIsFixed; }
        }

        /// <summary>
        /// True when the recorded camera isn't among the cameras - it carries the flag.
        /// </summary>
        public bool UnmatchedRecordedCameraSelected
        {
            get { return m_UnmatchedRecordedCamera != null && CameraModel == m_UnmatchedRecordedCamera; }
        }

        public string CameraModel
        {
            get
            {
                // The placeholder reads as null, and a matched camera reads in the list's
                // spelling.
                string value = m_CbxCamera.SelectedItem as string;
                return value == CAMERA_NOT_SPECIFIED ? null : value;
            }
        }

        /// <summary>
        /// Selects the listed camera matching the name (trimmed, case-insensitive). Returns
        /// the selected name, or null when the camera can't be chosen, the name is empty
        /// or it isn't listed.
        /// </summary>
        public string SelectCamera(string camera)
        {
            if (!CameraCanBeChosen || string.IsNullOrWhiteSpace(camera))
            {
                return null;
            }
            // Skip(1) passes over the placeholder, so an unmatched recorded name at index 1 can
            // still be matched. The selection raises CameraChanged when the index changes.
            string match = m_CbxCamera.Items.Cast<object>().Skip(1).OfType<string>()
                .FirstOrDefault(c => string.Equals(c.Trim(), camera.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                m_CbxCamera.SelectedItem = match;
            }
            return match;
        }

        public EdgeModelChoice EdgeModel
        {
            // Math.Max maps an index of -1 (no selection) to the first choice, Single-Auto.
            get { return MODEL_CHOICES[Math.Max(0, m_CbxModel.SelectedIndex)]; }
        }

        /// <summary>
        /// For a programme that assigns the model: the box drops away, and the camera row
        /// moves up to close the gap. SetEdgeModel still applies, for a saved edit's model.
        /// </summary>
        public void SetModelFixed(bool fixedModel)
        {
            // LayoutControls then starts the stack at y 6 instead of 36.
            m_ModelFixed = fixedModel;
            m_LblModel.Visible = !fixedModel;
            m_CbxModel.Visible = !fixedModel;
            m_CbxModel.Enabled = !fixedModel;
            LayoutControls();
        }

        /// <summary>
        /// Selects the model without raising SettingsChanged.
        /// </summary>
        public void SetEdgeModel(EdgeModelChoice model)
        {
            // A model that isn't in MODEL_CHOICES, or the one already selected, leaves everything
            // unchanged.
            int index = Array.IndexOf(MODEL_CHOICES, model);
            if (index < 0 || index == m_CbxModel.SelectedIndex)
            {
                return;
            }

            bool wasLoading = m_Loading;
            m_Loading = true;
            try
            {
                // This fires the model box's handler: the layout updates, but SettingsChanged is
                // suppressed.
                m_CbxModel.SelectedIndex = index;
            }
            finally
            {
                m_Loading = wasLoading;
            }
        }

        public void SetSubmitReportButton(bool enabled)
        {
            // Save JSON is enabled exactly when Submit Report is.
            m_CanSubmitReport = enabled;
            m_BtnSubmitReport.Enabled = enabled;
            m_BtnSaveJson.Enabled = enabled;
        }

        public void SetUpdateReportJsonButton(bool visible)
        {
            m_BtnUpdateReportJson.Visible = visible;
            ArrangeReportJsonButtons();
        }

        // The save-to-JSON button, with an optional image set once.
        public void SetSaveJsonButton(bool visible, Image shield)
        {
            // Only the first non-null image is kept; later images and nulls leave the button's
            // image as it is.
            if (shield != null && m_BtnSaveJson.Image == null)
            {
                m_BtnSaveJson.Image = shield;
            }
            m_BtnSaveJson.Visible = visible;
            ArrangeReportJsonButtons();
        }

        // The JSON pair sits side by side, halved, when both show; alone, the one gets the full row.
        private void ArrangeReportJsonButtons()
        {
            bool both = m_BtnSaveJson.Visible && m_BtnUpdateReportJson.Visible;
            // halfWidth is 83, so two 83-pixel buttons sit 4 pixels apart (Update at x 92),
            // filling the same 170 pixels as a single button.
            int halfWidth = 170 / 2 - 2;
            m_BtnSaveJson.Width = both ? halfWidth : 170;
            m_BtnUpdateReportJson.Left = both ? LEFT + halfWidth + 4 : LEFT;
            m_BtnUpdateReportJson.Width = both ? 170 - halfWidth - 4 : 170;
            m_BtnUpdateReportJson.Text = both ? "Update JSON" : "Update Report JSON";
        }

        /// <summary>
        /// Enables or disables the settings together; the model, camera and report buttons
        /// stay off where they can't be used.
        /// </summary>
        public void SetSettingsEnabled(bool enabled)
        {
            // Only the top-level controls are set; the controls inside the group boxes follow
            // their group's Enabled state.
            foreach (Control c in Controls)
            {
                c.Enabled = enabled;
            }
            LayoutControls();
            // These lines override the blanket setting for controls that have their own
            // conditions; the Update Report JSON button keeps the blanket value.
            m_CbxModel.Enabled = enabled && !m_ModelFixed;
            m_CbxCamera.Enabled = enabled && !m_CameraIsFixed;
            // The name stays enabled so its tooltip keeps working.
            m_LblCameraName.Enabled = true;
            m_BtnSubmitReport.Enabled = enabled && m_CanSubmitReport;
            m_BtnSaveJson.Enabled = enabled && m_CanSubmitReport;
        }

        #endregion

        /// <summary>
        /// Every SettingsChanged goes through here, so setting m_Loading is enough to silence it.
        /// </summary>
        private void OnSettingsChanged()
        {
            if (m_Loading)
            {
                return;
            }
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
