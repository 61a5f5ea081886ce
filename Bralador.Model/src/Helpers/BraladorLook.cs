/*
 * Gives a WinForms application a steel-blue look. Apply stores the scheme in Current and installs
 * BetaRenderer, a professional renderer backed by the MenuColours table, as the global tool strip
 * renderer. The first strip that renderer initialises starts a 300 ms timer, and the renderer also
 * reacts to strip events. Both walk each open form through TintButtonsIn, which dispatches on
 * control type: buttons and toggles go flat with a drawn frame, fields and lists get the paper
 * colour, and containers are hooked so that children added later are tinted too. Two NativeWindow
 * subclasses handle what properties cannot reach. PaperPainter repaints a control from an
 * offscreen copy with its white pixels turned to paper, and ComboPainter colours a combo's open
 * list and repaints its button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bralador.Model.Helpers
{
  // The beta look: one renderer for every tool strip, plus a tint of the controls on the open forms.
  // Apply() is switched on through an AppDomain flag and forms mark themselves up from their Load event.
  public static class BraladorLook
  {
    private const int LINE_HEIGHT = 2;
    /// <summary>
    /// The AppDomain data key that ApplyIfFlagged reads; only a boxed boolean true stored under it
    /// switches the look on.
    /// </summary>
    public const string DOMAIN_FLAG = "Bralador.Look";

    /// <summary>
    /// A mutable bag of named colours. The tint methods and painters read Steel directly; only
    /// BetaRenderer and MenuColours use the scheme they are given.
    /// </summary>
    public sealed class Scheme
    {
      public string Name;
      // Button frames, pressed toggles and the BETA mark
      public Color Accent;

      // Menu, tool and status strips, and tinted buttons
      public Color Band;
      public Color BandEdge;

      // Selection and menu items
      public Color Highlight;

      // Drop-down list fields
      public Color Field;

      // Text fields, lists and date pickers
      public Color Paper;
    }

    public static readonly Scheme Steel = new Scheme
      {
        Name = "Steel",
        Accent = Color.FromArgb(50, 70, 110),
        Band = Color.FromArgb(222, 229, 241),
        BandEdge = Color.FromArgb(186, 198, 220),
        Highlight = Color.FromArgb(203, 214, 236),
        Field = Color.FromArgb(238, 242, 248),
        Paper = Color.FromArgb(249, 251, 254)
      };

    /// <summary>
    /// Null until Apply runs; IsApplied tests exactly this, so it is the switch that TintFormOnLoad
    /// and TintControls check.
    /// </summary>
    public static Scheme Current { get; private set; }

    // ONE ToolStripManager.Renderer assignment recolours every menu, context menu and status strip
    public static void Apply()
    {
      // Current is set before the renderer is installed, so IsApplied is already true when strips
      // start initialising with it.
      Current = Steel;
      // Strips in ManagerRenderMode take their drawing from this renderer; each Apply call builds
      // a fresh renderer.
      ToolStripManager.Renderer = new BetaRenderer(Current);
    }

    /// <summary>
    /// A Windows Forms timer, so Sweep runs on the UI thread that owns the forms it touches.
    /// </summary>
    private static System.Windows.Forms.Timer s_Sweep;
    private const int WM_PAINT = 0x0F;
    private const int WM_PRINTCLIENT = 0x318;
    private const int PRF_CLIENT = (1 << 2);   // the client area only: the frame and scroll bars paint themselves
    private const int PRF_ERASEBKGND = (1 << 3);
    private const int WM_CTLCOLORLISTBOX = 0x134;    // the drop-down list's colours, asked for just before it is drawn

    /// <summary>
    /// These weak tables record which controls already have a painter, a ControlAdded hook or a
    /// frame handler. Repeated tinting therefore attaches each of these only once, and an entry
    /// disappears with its control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, PaperPainter> s_PaperPainters =
      new ConditionalWeakTable<Control, PaperPainter>();
    private static readonly ConditionalWeakTable<ComboBox, ComboPainter> s_ComboPainters =
      new ConditionalWeakTable<ComboBox, ComboPainter>();
    private static readonly ConditionalWeakTable<Control, object> s_WatchedContainers =
      new ConditionalWeakTable<Control, object>();
    private static readonly ConditionalWeakTable<ButtonBase, object> s_FramedButtons =
      new ConditionalWeakTable<ButtonBase, object>();

    // Started once, by the first strip the renderer initialises
    private static void StartSweep()
    {
      // Every strip's Initialize calls this, so the null check keeps it to a single timer for the
      // life of the process.
      if (s_Sweep != null)
        return;
      s_Sweep = new Timer { Interval = 300 };
      s_Sweep.Tick += delegate { Sweep(); };
      s_Sweep.Start();
    }

    // Walks every form OpenForms still reports
    private static void Sweep()
    {
      try
      {
        // Copies OpenForms into a list first so the tinting loop does not iterate the live
        // collection.
        var forms = new List<Form>();
        foreach (Form f in Application.OpenForms) forms.Add(f);
        foreach (Form f in forms)
          if (!f.IsDisposed)
            TintStatusStrips(f.Controls);
      }
      catch (Exception ex) { Trace.WriteLine(ex.ToString()); }
    }

    /// <summary>
    /// Runs the full TintButtonsIn walk on each top-level child, not only on status strips. Each
    /// sweep re-walks the whole tree, and the early returns in the tint methods keep repeat visits
    /// from changing anything twice.
    /// </summary>
    private static void TintStatusStrips(Control.ControlCollection controls)
    {
      foreach (Control c in controls) TintButtonsIn(c);
    }

    /// <summary>
    /// Does nothing when Apply has not run, or for a null form; otherwise the form is tinted once
    /// its Load event fires.
    /// </summary>
    public static void TintFormOnLoad(Form form)
    {
      if (!IsApplied || form == null) return;
      form.Load += delegate { TintControls(form); };
    }

    /// <summary>
    /// Restyles a plain button flat in the band colours and attaches the frame painter. A button
    /// with a colour of its own is skipped: UseVisualStyleBackColor is false and BackColor is
    /// neither SystemColors.Control nor the default back colour. A red button set up that way keeps
    /// its red.
    /// </summary>
    public static void TintButton(Button button)
    {
      // Applying the style twice is a no-op, not a hazard.
      if (button.FlatStyle == FlatStyle.Flat && button.BackColor.ToArgb() == Steel.Band.ToArgb()) return;
      // Buttons that carry their own colour are not ours to overwrite
      if (!button.UseVisualStyleBackColor
        && button.BackColor.ToArgb() != SystemColors.Control.ToArgb()
        && button.BackColor.ToArgb() != Control.DefaultBackColor.ToArgb())
        return;
      button.FlatStyle = FlatStyle.Flat;
      button.UseVisualStyleBackColor = false;   // or the theme repaints on hover and sets us back
      button.BackColor = Steel.Band;
      button.FlatAppearance.BorderSize = 0;
      button.FlatAppearance.MouseOverBackColor = Steel.Highlight;
      button.FlatAppearance.MouseDownBackColor = Steel.BandEdge;
      // The weak table guards the Paint subscription, so a button tinted again after its colours
      // were reset still draws one frame rather than several.
      object framed;
      if (!s_FramedButtons.TryGetValue(button, out framed))
      {
        s_FramedButtons.Add(button, new object());
        button.Paint += DrawButtonFrame;
      }
    }

    /// <summary>
    /// The same treatment as TintButton, for check boxes shown as toggle buttons. A checked toggle
    /// additionally gets the highlight colour as its back.
    /// </summary>
    public static void TintCheckButton(CheckBox checkBox)
    {
      if (checkBox.Appearance != Appearance.Button) return;
      if (checkBox.FlatStyle == FlatStyle.Flat && checkBox.BackColor.ToArgb() == Steel.Band.ToArgb()) return;
      if (!checkBox.UseVisualStyleBackColor
        && checkBox.BackColor.ToArgb() != SystemColors.Control.ToArgb()
        && checkBox.BackColor.ToArgb() != Control.DefaultBackColor.ToArgb())
        return;
      checkBox.FlatStyle = FlatStyle.Flat;
      checkBox.UseVisualStyleBackColor = false;
      checkBox.BackColor = Steel.Band;
      checkBox.FlatAppearance.BorderSize = 0;
      checkBox.FlatAppearance.MouseOverBackColor = Steel.Highlight;
      checkBox.FlatAppearance.MouseDownBackColor = Steel.BandEdge;
      checkBox.FlatAppearance.CheckedBackColor = Steel.Highlight;
      object framed;
      if (!s_FramedButtons.TryGetValue(checkBox, out framed))
      {
        s_FramedButtons.Add(checkBox, new object());
        checkBox.Paint += DrawButtonFrame;
      }
    }

    // A dropdown list gets the field colour and a painter for its button and its open list
    public static void TintComboBox(ComboBox comboBox)
    {
      // Editable combos keep their native look and at most trade a Window back for paper. Only
      // DropDownList combos get the flat field styling and a ComboPainter.
      if (comboBox.DropDownStyle != ComboBoxStyle.DropDownList)
      {
        // An edit combo owns most of itself, but where it has been left white
        if (comboBox.BackColor.ToArgb() == SystemColors.Window.ToArgb())
          comboBox.BackColor = Steel.Paper;
        return;
      }
      // Already styled, so a second visit returns here. The next test leaves alone any list whose
      // back is neither Window nor Control, since that colour was chosen by someone.
      if (comboBox.FlatStyle == FlatStyle.Flat && comboBox.BackColor.ToArgb() == Steel.Field.ToArgb()) return;
      if (comboBox.BackColor.ToArgb() != SystemColors.Window.ToArgb()
        && comboBox.BackColor.ToArgb() != SystemColors.Control.ToArgb())
        return;
      comboBox.FlatStyle = FlatStyle.Flat;
      comboBox.BackColor = Steel.Field;
      ComboPainter painter;
      // When the window already exists, the non-public Control.RecreateHandle is called by
      // reflection; if the method cannot be found, this step is skipped. The painter added below
      // is created after the recreation, so it attaches to the new handle.
      if (comboBox.IsHandleCreated)
      {
        var recreate = typeof(Control).GetMethod("RecreateHandle",
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        if (recreate != null) recreate.Invoke(comboBox, null);
      }
      // And that is also what lets us paint the button after Windows does
      if (!s_ComboPainters.TryGetValue(comboBox, out painter))
        s_ComboPainters.Add(comboBox, new ComboPainter(comboBox));
    }

    /// <summary>
    /// Only text boxes and up-down controls are touched, and only while their back is Window. Once
    /// it becomes paper, later calls leave the field as it is.
    /// </summary>
    public static void TintTextField(Control field)
    {
      if (!(field is TextBoxBase || field is UpDownBase)) return;
      if (field.BackColor.ToArgb() == SystemColors.Window.ToArgb())
        field.BackColor = Steel.Paper;
    }

    // A list that is Window-coloured because nothing set it
    public static void TintList(Control list)
    {
      // Compared by ARGB value, so any back already differing from Window, paper included, is left
      // unchanged.
      if (list.BackColor.ToArgb() == SystemColors.Window.ToArgb())
        list.BackColor = Steel.Paper;
    }

    /// <summary>
    /// The calendar colour is replaced only while it is Window. The painter has no area function,
    /// so every pure-white pixel in the picker's client area becomes paper.
    /// </summary>
    public static void TintDatePicker(DateTimePicker picker)
    {
      if (picker.CalendarMonthBackground.ToArgb() == SystemColors.Window.ToArgb())
        picker.CalendarMonthBackground = Steel.Paper;
      PaperPainter painter;
      if (!s_PaperPainters.TryGetValue(picker, out painter))
        s_PaperPainters.Add(picker, new PaperPainter(picker, null));
    }

    // Only the glyph of a radio or check box is repainted; right-aligned ones are left as they are
    public static void TintChoiceGlyph(ButtonBase choice)
    {
      // Only Standard-style choices are handled, and only when the glyph sits in the left column.
      // A control that is neither check box nor radio button is treated as MiddleLeft.
      if (choice.FlatStyle != FlatStyle.Standard) return;
      var check = choice as CheckBox;
      var radio = choice as RadioButton;
      var align = check != null ? check.CheckAlign : radio != null ? radio.CheckAlign : ContentAlignment.MiddleLeft;
      if (align != ContentAlignment.MiddleLeft && align != ContentAlignment.TopLeft && align != ContentAlignment.BottomLeft)
        return;
      if (choice.RightToLeft == RightToLeft.Yes)
        return;   // the glyph is at the right edge then
      PaperPainter painter;
      // The area lambda runs at each paint, so changes to size, padding or font after this call
      // are still followed.
      if (!s_PaperPainters.TryGetValue(choice, out painter))
        s_PaperPainters.Add(choice, new PaperPainter(choice, () => GlyphArea(choice, align, radio != null)));
    }

    /// <summary>
    /// Locates the glyph from the theme renderer's glyph size, placed after Padding.Left and
    /// aligned vertically. Example: with a client height of 24 and a 13-pixel glyph at MiddleLeft,
    /// top is (24 − 13) / 2 = 5. After Inflate(2, 2) the area is 17 by 17 starting at (Padding.Left
    /// − 2, 3), and PaperPainter clips it to the client area.
    /// </summary>
    private static Rectangle GlyphArea(ButtonBase choice, ContentAlignment align, bool radio)
    {
      Size glyph;
      // A temporary Graphics is created only to measure the glyph and is disposed before the area
      // is returned.
      using (var g = choice.CreateGraphics())
        glyph = radio
          ? RadioButtonRenderer.GetGlyphSize(g, System.Windows.Forms.VisualStyles.RadioButtonState.UncheckedNormal)
          : CheckBoxRenderer.GetGlyphSize(g, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
      int clientHeight = choice.ClientSize.Height;
      int top;
      switch (align)
      {
        case ContentAlignment.TopLeft: top = choice.Padding.Top; break;
        case ContentAlignment.BottomLeft: top = clientHeight - choice.Padding.Bottom - glyph.Height; break;
        default: top = (clientHeight - glyph.Height) / 2; break;
      }
      var area = new Rectangle(choice.Padding.Left, top, glyph.Width, glyph.Height);
      area.Inflate(2, 2);
      return area;
    }

    // The form's loop: everything reachable from it gets the mark, new children from then on
    public static void TintControls(Control root)
    {
      // Does nothing before Apply or for a null root; after that, the whole subtree is walked and
      // containers are hooked.
      if (!IsApplied || root == null) return;
      TintButtonsIn(root);
    }

    /// <summary>
    /// Type checks run in a fixed order and leaf controls return early. Combos, text and up-down
    /// fields, buttons, check boxes, radio buttons, lists, date pickers and status strips are never
    /// descended into. Only other controls, including tool strip containers, are hooked and
    /// recursed.
    /// </summary>
    private static void TintButtonsIn(Control control)
    {
      var button = control as Button;
      var check = control as CheckBox;
      var comboBox = control as ComboBox;
      if (comboBox != null) { TintComboBox(comboBox); return; }
      if (control is TextBoxBase || control is UpDownBase) { TintTextField(control); return; }
      if (button != null)
      {
        // A flat button already in band colour passes this test only to return at TintButton's
        // first check. In effect only non-flat buttons get styled; flat buttons in other colours
        // are left alone.
        if (button.FlatStyle != FlatStyle.Flat || button.BackColor.ToArgb() == Steel.Band.ToArgb())
          TintButton(button);
        return;
      }
      if (check != null)
      {
        if (check.Appearance == Appearance.Button)
        {
          if (check.FlatStyle != FlatStyle.Flat || check.BackColor.ToArgb() == Steel.Band.ToArgb())
            TintCheckButton(check);
        }
        else TintChoiceGlyph(check);
        return;
      }
      if (control is RadioButton)
      {
        TintChoiceGlyph((RadioButton)control);
        return;
      }

      if (control is TreeView || control is ListBox || control is ListView)
      {
        TintList(control);
        return;
      }

      if (control is DateTimePicker)
      {
        TintDatePicker((DateTimePicker)control);
        return;
      }

      // A status strip is handled by TintStatusStrip and is not walked for child controls.
      var statusStrip = control as StatusStrip;
      if (statusStrip != null)
      {
        TintStatusStrip(statusStrip);
        return;
      }

      // A ToolStrip needs nothing more of us: our ToolStripManager.Renderer already paints it
      if (control is ToolStrip)
        return;

      // The ControlAdded hook is attached once per container, so controls added later, and the
      // children inside them, are tinted as they arrive.
      object marked;
      if (!s_WatchedContainers.TryGetValue(control, out marked))
      {
        s_WatchedContainers.Add(control, new object());
        control.ControlAdded += (sender, e) => TintButtonsIn(e.Control);
      }
      foreach (Control child in control.Controls) TintButtonsIn(child);
    }

    /// <summary>
    /// Draws a one-pixel frame just inside the bounds; Width − 1 and Height − 1 keep the right and
    /// bottom lines visible.
    /// </summary>
    private static void DrawButtonFrame(object sender, PaintEventArgs e)
    {
      var button = (ButtonBase)sender;
      var check = button as CheckBox;
      // Accent when pressed in, so a toggle state reads at a glance
      using (var pen = new Pen(check != null && check.Checked ? Steel.Accent : Steel.BandEdge))
        e.Graphics.DrawRectangle(pen, 0, 0, button.Width - 1, button.Height - 1);
    }

    public static bool IsApplied { get { return Current != null; } }

    /// <summary>
    /// Safe to call repeatedly: once applied it returns at once. Anything other than a boxed true,
    /// including a missing value or the string "true", leaves the look off.
    /// </summary>
    public static void ApplyIfFlagged()
    {
      if (IsApplied) return;
      var flag = AppDomain.CurrentDomain.GetData(DOMAIN_FLAG);   // returns an object, null at a cold start
      if (flag is bool && (bool)flag) Apply();
    }

    // A bold "BETA" label at the right end of the status strip
    public static void MarkStatusStrip(StatusStrip statusStrip, string toolTip)
    {
      // Each call appends another spring and another label, so marking the same strip twice shows
      // two BETA labels.
      TintStatusStrip(statusStrip);
      var mark = new ToolStripStatusLabel("BETA")
        {
          ForeColor = Steel.Accent,
          Font = new Font(statusStrip.Font, FontStyle.Bold),
          ToolTipText = toolTip
        };
      // Right, after a spring
      statusStrip.Items.Add(new ToolStripStatusLabel { Spring = true });
      statusStrip.Items.Add(mark);
    }

    public static void TintStatusStrip(StatusStrip statusStrip)
    {
      // ManagerRenderMode makes the strip draw through ToolStripManager.Renderer, which is the
      // BetaRenderer once Apply has run.
      if (statusStrip.RenderMode != ToolStripRenderMode.ManagerRenderMode)
        statusStrip.RenderMode = ToolStripRenderMode.ManagerRenderMode;
      if (statusStrip.BackColor.ToArgb() != Steel.Band.ToArgb())
        statusStrip.BackColor = Steel.Band;
      foreach (ToolStripItem item in statusStrip.Items)
      {
        // Only the system's default backs are recoloured; colours that mean something pass through untouched
        if (item.BackColor == SystemColors.GradientActiveCaption
          || item.BackColor == SystemColors.Control || item.BackColor == SystemColors.ControlLight)
          item.BackColor = Steel.Band;
        // Drop-downs opened from status items are also moved to manager rendering, so their menus
        // share the palette.
        var drop = item as ToolStripDropDownItem;
        if (drop != null && drop.HasDropDownItems
          && drop.DropDown.RenderMode != ToolStripRenderMode.ManagerRenderMode)
          drop.DropDown.RenderMode = ToolStripRenderMode.ManagerRenderMode;
      }
    }

    // ===== Renderer: the entire strip palette in one assignment =====

    private sealed class BetaRenderer : ToolStripProfessionalRenderer
    {
      /// <summary>
      /// The scheme passed in at construction; the background and label painting below read their
      /// colours from it.
      /// </summary>
      private readonly Scheme m_Scheme;

      public BetaRenderer(Scheme scheme) : base(new MenuColours(scheme))
      {
        m_Scheme = scheme;
      }

      /// <summary>
      /// Runs for every strip the renderer takes on, drop-downs included, which is why StartSweep
      /// has to guard itself. Tinting the owning form here and on parent, visibility and handle
      /// changes covers strips that are not on a form yet when they initialise.
      /// </summary>
      protected override void Initialize(ToolStrip toolStrip)
      {
        base.Initialize(toolStrip);
        StartSweep();
        if (toolStrip is ToolStripDropDown) return;   // popups belong to whichever form spawned them

        TintFormOf(toolStrip);
        toolStrip.ParentChanged += (sender, e) => TintFormOf(toolStrip);
        toolStrip.VisibleChanged += (sender, e) => TintFormOf(toolStrip);
        toolStrip.HandleCreated += (sender, e) => TintFormOf(toolStrip);
      }

      private static void TintFormOf(ToolStrip toolStrip)
      {
        try
        {
          // FindForm returns null while the strip has no form; nothing happens then, and one of
          // the later events tries again.
          Form form = toolStrip.FindForm();
          if (form != null && !form.IsDisposed)
            TintStatusStrips(form.Controls);
        }
        catch (Exception ex) { Trace.WriteLine(ex.ToString()); }
      }

      /// <summary>
      /// Fills only AffectedBounds, so a partial repaint covers just the invalid part with the
      /// band.
      /// </summary>
      protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
      {
        // Drop-downs keep the colour table's background; everything else is the band
        if (e.ToolStrip is ToolStripDropDown)
        {
          base.OnRenderToolStripBackground(e);
          return;
        }
        using (var brush = new SolidBrush(m_Scheme.Band))
          e.Graphics.FillRectangle(brush, e.AffectedBounds);
      }

      /// <summary>
      /// Base painting is never called here, so a label without a signal colour shows the band
      /// painted beneath it. Any BorderSides value other than None produces just this right-hand
      /// divider, from y = 2 to Height − 3.
      /// </summary>
      protected override void OnRenderToolStripStatusLabelBackground(ToolStripItemRenderEventArgs e)
      {
        // Only a label given a colour on purpose keeps its fill; default greys show the band
        var label = e.Item as ToolStripStatusLabel;
        if (label == null) return;
        if (IsSignalColour(label.BackColor))
          using (var brush = new SolidBrush(label.BackColor))
            e.Graphics.FillRectangle(brush, 0, 0, label.Width, label.Height);
        if (label.BorderSides == ToolStripStatusLabelBorderSides.None) return;
        using (var pen = new Pen(m_Scheme.BandEdge))
          e.Graphics.DrawLine(pen, e.Item.Width - 1, 2, e.Item.Width - 1, e.Item.Height - 3);
      }

      // A colour the item was given on purpose, as opposed to the band or one of the system's default backs
      private bool IsSignalColour(Color colour)
      {
        return colour.ToArgb() != m_Scheme.Band.ToArgb()
          && colour.ToArgb() != Control.DefaultBackColor.ToArgb()
          && colour.ToArgb() != SystemColors.Control.ToArgb()
          && colour.ToArgb() != SystemColors.ControlLight.ToArgb()
          && colour.ToArgb() != SystemColors.GradientActiveCaption.ToArgb()
          && colour.ToArgb() != SystemColors.GradientInactiveCaption.ToArgb();
      }

      /// <summary>
      /// The base border is drawn first, then menu strips get a two-pixel accent bar along their
      /// bottom rows.
      /// </summary>
      protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
      {
        base.OnRenderToolStripBorder(e);
        if (e.ToolStrip is MenuStrip)
        {
          // The menu band's lower edge
          using (var brush = new SolidBrush(m_Scheme.Accent))
            e.Graphics.FillRectangle(brush, 0, e.ToolStrip.Height - 2, e.ToolStrip.Width, 2);
        }
      }
    }

    /// <summary>
    /// A colour table that maps every strip surface to one of the scheme's colours, with white kept
    /// for drop-down faces and the light halves of separators and grips.
    /// </summary>
    private sealed class MenuColours : ProfessionalColorTable
    {
      private readonly Scheme m_Scheme;

      public MenuColours(Scheme scheme)
      {
        m_Scheme = scheme;
        // With UseSystemColors false, the professional table uses its own colours rather than
        // system colours; the overrides below supply them.
        UseSystemColors = false;
      }

      // ---- the strip backgrounds ----
      public override Color MenuStripGradientBegin { get { return m_Scheme.Band; } }
      public override Color MenuStripGradientEnd { get { return m_Scheme.Band; } }
      public override Color ToolStripGradientBegin { get { return m_Scheme.Band; } }
      public override Color ToolStripGradientMiddle { get { return m_Scheme.Band; } }
      public override Color ToolStripGradientEnd { get { return m_Scheme.Band; } }

      public override Color ToolStripPanelGradientBegin { get { return m_Scheme.Band; } }
      public override Color ToolStripPanelGradientEnd { get { return m_Scheme.Band; } }
      public override Color StatusStripGradientBegin { get { return m_Scheme.Band; } }
      public override Color StatusStripGradientEnd { get { return m_Scheme.Band; } }

      public override Color ToolStripBorder { get { return m_Scheme.BandEdge; } }

      // ---- borders and separators ----
      public override Color MenuBorder { get { return m_Scheme.BandEdge; } }
      public override Color SeparatorDark { get { return m_Scheme.BandEdge; } }
      public override Color SeparatorLight { get { return Color.White; } }

      // ---- highlight states: selected (hover) and pressed (click) ----
      public override Color MenuItemSelected { get { return m_Scheme.Highlight; } }
      public override Color MenuItemSelectedGradientBegin { get { return m_Scheme.Highlight; } }
      public override Color MenuItemSelectedGradientEnd { get { return m_Scheme.Highlight; } }
      /// <summary>
      /// A pressed menu header takes the band colour, so an open menu's title blends into the menu
      /// bar.
      /// </summary>
      public override Color MenuItemPressedGradientBegin { get { return m_Scheme.Band; } }
      public override Color MenuItemPressedGradientMiddle { get { return m_Scheme.Band; } }
      public override Color MenuItemPressedGradientEnd { get { return m_Scheme.Band; } }
      public override Color MenuItemBorder { get { return m_Scheme.Accent; } }

      public override Color ButtonSelectedHighlight { get { return m_Scheme.Highlight; } }
      public override Color ButtonSelectedGradientBegin { get { return m_Scheme.Highlight; } }
      public override Color ButtonSelectedGradientMiddle { get { return m_Scheme.Highlight; } }
      public override Color ButtonSelectedGradientEnd { get { return m_Scheme.Highlight; } }
      public override Color ButtonSelectedBorder { get { return m_Scheme.Accent; } }
      public override Color ButtonPressedGradientBegin { get { return m_Scheme.BandEdge; } }
      public override Color ButtonPressedGradientMiddle { get { return m_Scheme.BandEdge; } }
      public override Color ButtonPressedGradientEnd { get { return m_Scheme.BandEdge; } }
      public override Color ButtonPressedBorder { get { return m_Scheme.Accent; } }

      // ---- the dropdown faces and the image margin ----
      public override Color ToolStripDropDownBackground { get { return Color.White; } }
      public override Color ImageMarginGradientBegin { get { return m_Scheme.Band; } }
      public override Color ImageMarginGradientMiddle { get { return m_Scheme.Band; } }
      public override Color ImageMarginGradientEnd { get { return m_Scheme.Band; } }
      public override Color ImageMarginRevealedGradientBegin { get { return m_Scheme.Band; } }
      public override Color ImageMarginRevealedGradientMiddle { get { return m_Scheme.Band; } }
      public override Color ImageMarginRevealedGradientEnd { get { return m_Scheme.Band; } }
      public override Color CheckBackground { get { return m_Scheme.Highlight; } }
      public override Color CheckSelectedBackground { get { return m_Scheme.Highlight; } }
      public override Color CheckPressedBackground { get { return m_Scheme.BandEdge; } }

      // ---- checked buttons, overflow buttons and grips ----
      public override Color ButtonCheckedGradientBegin { get { return m_Scheme.Highlight; } }
      public override Color ButtonCheckedGradientMiddle { get { return m_Scheme.Highlight; } }
      public override Color ButtonCheckedGradientEnd { get { return m_Scheme.Highlight; } }
      public override Color ButtonCheckedHighlight { get { return m_Scheme.Highlight; } }
      public override Color ButtonCheckedHighlightBorder { get { return m_Scheme.Accent; } }
      public override Color ButtonSelectedHighlightBorder { get { return m_Scheme.Accent; } }
      public override Color ButtonPressedHighlight { get { return m_Scheme.BandEdge; } }
      public override Color ButtonPressedHighlightBorder { get { return m_Scheme.Accent; } }
      public override Color OverflowButtonGradientBegin { get { return m_Scheme.Band; } }
      public override Color OverflowButtonGradientMiddle { get { return m_Scheme.Band; } }
      public override Color OverflowButtonGradientEnd { get { return m_Scheme.BandEdge; } }
      public override Color GripDark { get { return m_Scheme.BandEdge; } }
      public override Color GripLight { get { return Color.White; } }

      // ---- tool strip containers ----
      public override Color RaftingContainerGradientBegin { get { return m_Scheme.Band; } }
      public override Color RaftingContainerGradientEnd { get { return m_Scheme.Band; } }

      public override Color ToolStripContentPanelGradientBegin { get { return m_Scheme.Band; } }
      public override Color ToolStripContentPanelGradientEnd { get { return m_Scheme.Band; } }
    }

    // Repaints a control from an offscreen copy of its client area, with pure white in the given area
    // (or the whole client area) replaced by the paper colour
    private sealed class PaperPainter : NativeWindow
    {
      private readonly Control m_Control;
      private readonly Func<Rectangle> m_Area;

      /// <summary>
      /// Mirrors the native PAINTSTRUCT layout field by field for BeginPaint and EndPaint; the
      /// 32-byte reserved array matters for the size.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      private struct PAINTSTRUCT
      {
        public IntPtr hdc;
        [MarshalAs(UnmanagedType.Bool)] public bool fErase;
        public int left, top, right, bottom;
        [MarshalAs(UnmanagedType.Bool)] public bool fRestore;
        [MarshalAs(UnmanagedType.Bool)] public bool fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
      }

      [DllImport("user32.dll")]
      private static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);

      [DllImport("user32.dll")]
      private static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);

      [DllImport("user32.dll")]
      private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

      /// <summary>
      /// Attaches now when the window exists and again on each new handle, and detaches when a
      /// handle is destroyed. The final Invalidate forces a first paint through this painter.
      /// </summary>
      public PaperPainter(Control control, Func<Rectangle> area)
      {
        m_Control = control;
        m_Area = area;
        if (control.IsHandleCreated)
          AssignHandle(control.Handle);
        // Handles that do not exist yet are picked up when they are created
        control.HandleCreated += (sender, e) => AssignHandle(m_Control.Handle);
        control.HandleDestroyed += (sender, e) => ReleaseHandle();
        control.Invalidate();
      }

      protected override void WndProc(ref Message m)
      {
        // Takes over only ordinary paints: a WM_PAINT with no device context in WParam, on an
        // enabled control with a non-empty client area. Disabled controls keep their own look.
        if (m.Msg == WM_PAINT && m.WParam == IntPtr.Zero && m_Control.Enabled
          && m_Control.ClientSize.Width > 0 && m_Control.ClientSize.Height > 0)
        {
          // Any exception falls back to the control's own painting instead of crashing the control
          try
          {
            PAINTSTRUCT ps;
            // BeginPaint supplies the window's paint context and EndPaint validates the update
            // region, so the control is not asked to paint again for the same region.
            IntPtr hdc = BeginPaint(Handle, out ps);
            try { Paint(hdc); }
            finally { EndPaint(Handle, ref ps); }
            m.Result = IntPtr.Zero;
            return;
          }
          catch (Exception ex) { Trace.WriteLine(ex.ToString()); }
        }
        base.WndProc(ref m);
      }

      private void Paint(IntPtr hdc)
      {
        Size size = m_Control.ClientSize;
        // A 32bpp RGB bitmap the size of the client area, so the rows read in Recolour are whole
        // ints.
        using (var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
        {
          using (var g = Graphics.FromImage(bitmap))
          {
            IntPtr surface = g.GetHdc();
            // WM_PRINTCLIENT with these flags asks the control to render its background and client
            // content into the bitmap's context, without its frame.
            try { SendMessage(Handle, WM_PRINTCLIENT, surface, (IntPtr)(PRF_CLIENT | PRF_ERASEBKGND)); }
            finally { g.ReleaseHdc(surface); }
          }
          // Without an area function the whole client area is recoloured; with one, the glyph
          // rectangle is clipped to the client bounds, and an empty result skips recolouring.
          Rectangle area = m_Area != null
            ? Rectangle.Intersect(m_Area(), new Rectangle(Point.Empty, size))
            : new Rectangle(Point.Empty, size);
          if (area.Width > 0 && area.Height > 0)
            Recolour(bitmap, area);
          // The finished image is copied unscaled onto the real paint context at the client
          // origin.
          using (var g = Graphics.FromHdc(hdc))
            g.DrawImageUnscaled(bitmap, 0, 0);
        }
      }

      /// <summary>
      /// Locks only the target rectangle and works one row at a time. Pixel rows start Stride bytes
      /// apart, and only rows that actually changed are written back.
      /// </summary>
      private static void Recolour(Bitmap bitmap, Rectangle area)
      {
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(area, System.Drawing.Imaging.ImageLockMode.ReadWrite,
          System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
          int paper = Steel.Paper.ToArgb();
          int[] row = new int[area.Width];
          for (int y = 0; y < area.Height; y++)
          {
            IntPtr scan = data.Scan0 + y * data.Stride;
            Marshal.Copy(scan, row, 0, row.Length);
            bool changed = false;
            for (int x = 0; x < row.Length; x++)
              if ((row[x] & 0x00FFFFFF) == 0x00FFFFFF)
              {
                row[x] = paper;
                changed = true;
              }
            if (changed)
              Marshal.Copy(row, 0, scan, row.Length);
          }
        }
        finally
        {
          bitmap.UnlockBits(data);
        }
      }
    }

    // The one COMBOBOXINFO field needed is the drop-down list's window
    [StructLayout(LayoutKind.Sequential)]
    private struct COMBOBOXINFO
    {
      /// <summary>
      /// cbSize must carry this struct's marshalled size before GetComboBoxInfo fills the remaining
      /// fields; their order follows the native layout.
      /// </summary>
      public int cbSize;
      public RECT rcItem;
      public RECT rcButton;
      public int stateButton;
      public IntPtr hwndCombo;
      public IntPtr hwndItem;
      public IntPtr hwndList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
      public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// These functions take COLORREF values, so colours are passed through ColorTranslator.ToWin32.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(int colorRef);

    [DllImport("user32.dll")]
    private static extern bool GetComboBoxInfo(IntPtr hwndCombo, ref COMBOBOXINFO info);

    [DllImport("gdi32.dll")]
    private static extern int SetBkColor(IntPtr hdc, int colorRef);

    [DllImport("gdi32.dll")]
    private static extern int SetTextColor(IntPtr hdc, int colorRef);

    // Answers the drop-down list's colour message with the paper colour, and draws the flat
    // ComboBox's button, arrow and edge in our colours after Windows has painted it
    private sealed class ComboPainter : NativeWindow
    {
      private readonly ComboBox m_ComboBox;
      /// <summary>
      /// One brush shared by every ComboPainter, created on the first list colour request and
      /// returned to Windows from then on.
      /// </summary>
      private static IntPtr s_PaperBrush;

      /// <summary>
      /// Asks Windows for the combo's drop-down list window, returning zero if the call fails.
      /// </summary>
      private IntPtr ListHandle()
      {
        var info = new COMBOBOXINFO { cbSize = Marshal.SizeOf(typeof(COMBOBOXINFO)) };
        if (!GetComboBoxInfo(m_ComboBox.Handle, ref info))
          return IntPtr.Zero;
        return info.hwndList;
      }

      /// <summary>
      /// Follows the combo's handle in the same way PaperPainter does. Focus changes invalidate the
      /// control, so the edge is repainted in the new colour.
      /// </summary>
      public ComboPainter(ComboBox comboBox)
      {
        m_ComboBox = comboBox;
        if (comboBox.IsHandleCreated)
          AssignHandle(comboBox.Handle);
        comboBox.HandleCreated += (sender, e) => AssignHandle(m_ComboBox.Handle);
        comboBox.HandleDestroyed += (sender, e) => ReleaseHandle();
        // The edge follows the focus
        comboBox.GotFocus += (sender, e) => m_ComboBox.Invalidate();
        comboBox.LostFocus += (sender, e) => m_ComboBox.Invalidate();
      }

      protected override void WndProc(ref Message m)
      {
        // A list colour request counts only when it comes from this combo's own list. Windows
        // passes the list's device context in WParam and the list's window in LParam, and the
        // brush returned in Result fills the list background.
        if (m.Msg == WM_CTLCOLORLISTBOX && m.LParam != IntPtr.Zero && m.LParam == ListHandle())
        {
          if (s_PaperBrush == IntPtr.Zero)
            s_PaperBrush = CreateSolidBrush(ColorTranslator.ToWin32(Steel.Paper));
          SetBkColor(m.WParam, ColorTranslator.ToWin32(Steel.Paper));
          SetTextColor(m.WParam, ColorTranslator.ToWin32(SystemColors.WindowText));
          m.Result = s_PaperBrush;
          return;
        }
        // The default paint runs first and the button is drawn over its output, so the flat button
        // Windows paints is covered rather than replaced.
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT && m_ComboBox.Enabled && m_ComboBox.FlatStyle == FlatStyle.Flat)
        {
          try { Paint(); }
          catch (Exception ex) { Trace.WriteLine(ex.ToString()); }
        }
      }

      /// <summary>
      /// Covers the native button area with the field colour, then draws an accent arrow and an
      /// edge over the whole control. Example: with a width of 121, a height of 21 and a scroll bar
      /// width of 17, the button is (103, 1, 17, 19) and its centre is (111, 10). The arrow's
      /// corners are then (107, 8), (115, 8) and (111, 12).
      /// </summary>
      private void Paint()
      {
        int width = m_ComboBox.Width;
        int height = m_ComboBox.Height;
        int buttonWidth = SystemInformation.VerticalScrollBarWidth;
        var buttonArea = new Rectangle(width - buttonWidth - 1, 1, buttonWidth, height - 2);
        using (var g = Graphics.FromHwnd(m_ComboBox.Handle))
        {
          using (var brush = new SolidBrush(Steel.Field))
            g.FillRectangle(brush, buttonArea);
          int centreX = buttonArea.Left + buttonArea.Width / 2;
          int centreY = buttonArea.Top + buttonArea.Height / 2;
          var arrow = new[]
            {
              new Point(centreX - 4, centreY - 2),
              new Point(centreX + 4, centreY - 2),
              new Point(centreX, centreY + 2)
            };
          using (var brush = new SolidBrush(Steel.Accent))
            g.FillPolygon(brush, arrow);
          // The edge is accent while the combo has focus and the band edge colour otherwise.
          using (var pen = new Pen(m_ComboBox.Focused ? Steel.Accent : Steel.BandEdge))
            g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
        }
      }
    }
  }
}
