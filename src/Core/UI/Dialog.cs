/*
 * Shows a caller-supplied control above a row of message-box style buttons as a modal dialog and
 * reports which button ended it. The constructor builds the buttons and a button panel for the
 * chosen MessageBoxButtons mode. The Content setter then places the control and that panel
 * together in a new pane. Each button click records a DialogResult in lastResult and, unless
 * PerformButtonClicked returns true, hides or closes the form; Escape records the mode's default
 * result instead. ShowDialog resets lastResult to that default before showing, so any other way of
 * closing yields it too.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    public class Dialog<T> : DialogBase, IDialog, Quarelix.Core.Utils.IHelpURL where T : Control
    {   
        virtual public string HelpURL { get; set; }

        /// <summary>
        /// Holds the control passed to the constructor or to Content; IsSaveRequired reads it to
        /// decide whether a save is pending.
        /// </summary>
        public T _content = null;
        MessageBoxButtons buttons = MessageBoxButtons.OK;
        /// <summary>
        /// Built once in the constructor and reused by every Content assignment; its children
        /// depend on the buttons mode.
        /// </summary>
        Pane buttonPanel = null;

        Button btnOK = new Button() { Text = "&OK", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        /// <summary>
        /// Used only when the constructor's OKIgnoreWarnings is true; clicking it yields
        /// DialogResult.Ignore rather than OK.
        /// </summary>
        ToolStripItem miOKIgnoreWarnings = new ToolStripMenuItem("OK - Ignore Warnings");
        Button btnCancel = new Button() { Text = "&Cancel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnAbort = new Button() { Text = "&Abort", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnRetry = new Button() { Text = "&Retry", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnIgnore = new Button() { Text = "&Ignore", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnYes = new Button() { Text = "&Yes", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnNo = new Button() { Text = "&No", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        /// <summary>
        /// The value ShowDialog returns: ShowDialog sets it to the mode's default, and later a
        /// button click or Escape overwrites it.
        /// </summary>
        DialogResult lastResult = DialogResult.OK;
        
        public Dialog(T content, MessageBoxButtons buttons = MessageBoxButtons.OKCancel, bool hideCloseButton = false, bool OKIgnoreWarnings = false)
        {
            HideOnClose = true;

            this.hideCloseButton = hideCloseButton;

            this.buttons = buttons;

            StartPosition = FormStartPosition.CenterParent;
            
            // The split button replaces btnOK before any Click handler is attached, so the
            // handlers, padding and panel placement below all apply to it. Its minimum size is the
            // Cancel button's preferred size, so it is never smaller than Cancel.
            if (OKIgnoreWarnings)
            {
                var x = new SplitButton("&OK");
                x.MinimumSize = btnCancel.PreferredSize;
                x.DropDownMenu.Items.Add(miOKIgnoreWarnings);
                miOKIgnoreWarnings.Click += buttonClicked2;
                btnOK = x;
            }
            
            // Every button shares one handler, which tells them apart by the sender reference.
            btnOK.Click += buttonClicked2;
            btnCancel.Click += buttonClicked2;
            btnAbort.Click += buttonClicked2;
            btnRetry.Click += buttonClicked2;
            btnIgnore.Click += buttonClicked2;
            btnYes.Click += buttonClicked2;
            btnNo.Click += buttonClicked2;

            var layout = new RCLayout(1, 0);
            layout.ParamDefault.gap = 5;
            layout.OverallInsets = new Insets(5);
            buttonPanel = new Pane(layout);
            buttonPanel.layout.OverallAlignX = 0.5;

            // Picks the buttons in left-to-right order for the mode; setButtonText relies on this
            // same order. A mode not listed here leaves the panel empty.
            if (buttons == MessageBoxButtons.AbortRetryIgnore)
                buttonPanel.add(btnAbort, btnRetry, btnIgnore);
            else if (buttons == MessageBoxButtons.OK)                
                buttonPanel.add(btnOK);
            else if (buttons == MessageBoxButtons.OKCancel)
                buttonPanel.add(btnOK, btnCancel);
            else if (buttons == MessageBoxButtons.RetryCancel)
                buttonPanel.add(btnRetry, btnCancel);
            else if (buttons == MessageBoxButtons.YesNo)
                buttonPanel.add(btnYes, btnNo);
            else if (buttons == MessageBoxButtons.YesNoCancel)
                buttonPanel.add(btnYes, btnNo, btnCancel);

            // Check this eventhandler if changing padding
            btnOK.Padding = new Padding(10, 0, 10, 0);
            // Keeps OK visually as wide as Cancel: the width of OK without its padding is
            // subtracted from Cancel's width and split evenly into left and right padding. For
            // example, Cancel 75 wide and OK 70 wide with padding 10+10 gives diff 75-50 = 25, so
            // each side gets 12. A negative diff is clamped to 0 so padding never goes negative.
            btnCancel.SizeChanged += (s, ev) =>
            {
                int diff = btnCancel.Width - (btnOK.Width - (btnOK.Padding.Left + btnOK.Padding.Right));
                if (diff < 0) diff = 0;
                int each = diff / 2;
                btnOK.Padding = new Padding(each, 0, each, 0);

                buttonPanel.PerformLayout();
            };
            // The button panel's font is 2 points larger than the dialog font; OnFontChanged keeps
            // that offset when the form font changes.
            buttonPanel.Font = SystemFonts.DialogFont.NewSize(SystemFonts.DialogFont.Size + 2);
            Content = content;            
            // Lets the form see key presses before the focused content control does, so OnKeyDown
            // can catch Escape anywhere in the dialog.
            KeyPreview = true;
        }

        public override bool IsSaveRequired
        {
            get
            {
                // Delegates to the content when it implements IUserEditable; any other content
                // never asks for a save.
                if (_content is IUserEditable)
                    return ((IUserEditable)_content).IsSaveRequired;
                return false;
            }
        }

        /// <summary>
        /// Reads and writes the button panel's outer insets, which the constructor sets to 5.
        /// </summary>
        public Insets ButtonPanelInsets { get { return buttonPanel.LayoutManager.OverallInsets; } set { buttonPanel.LayoutManager.OverallInsets = value; } }
        
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            buttonPanel.Font = buttonPanel.Font.NewSize(Font.Size + 2);
            
            // When the panel holds a single button, it is padded to at least the width a "Close"
            // button would need in the new font. For example, a measured width of 80 against a
            // 60-wide button with padding 4+4 gives diff 80-52 = 28, so each side gets 14. The
            // temporary button is disposed after measuring.
            if (buttonPanel.Controls.Count == 1)
            {
                var existing = (Button)buttonPanel.Controls[0];
                var measure = new Button() { Text = "Close" };
                measure.Font = existing.Font;
                int diff = measure.PreferredSize.Width - (existing.Width - (existing.Padding.Left + existing.Padding.Right));
                if (diff < 0) diff = 0;
                int each = diff / 2;
                existing.Padding = new Padding(each, 0, each, 0);

                measure.Dispose();
            }
        }

        // if [Escape] then the Cancel button is the result
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys already handled by the base class or the focused control are left alone.
            if (e.Handled) return;

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Escape reports the same default result as an unanswered ShowDialog, then always
                // closes the form whatever HideOnClose says.
                this.lastResult = GetDefaultOption(buttons);
                Close();
            }
        }

        /// <summary>
        /// The main user content, okay/cancel buttons are added automatically
        /// </summary>        
        public T Content
        {
            get { return _content; }
            set
            {
                // The assignment to Control lets the layout indexer and pane take the generic
                // content as a plain control.
                Control control = value;

                _content = value;               
                // Builds a single-column layout where the content fills and takes all extra space,
                // and the button panel stretches across the full width.
                var layout = new RCLayout(0, 1);
                layout.Row[0].expand = 1;
                layout.Col[0].expand = 1;
                layout.Row[0].shrink = 1;
                layout.Col[0].shrink = 1;                
                layout[control].fillX = 1;
                layout[control].fillY = 1;
                layout[control].insets = new Insets(5, 5, 0, 5);
                layout[buttonPanel].fillX = 1;
                Pane panel = new Pane(layout);
                // Layout is suspended while both children are added so the pane lays out once,
                // when ResumeLayout runs.
                panel.SuspendLayout();

                panel.add(control);
                panel.add(buttonPanel);

                ContentPane = panel;

                panel.ResumeLayout();

                // Puts initial focus in the content rather than on a button.
                this.ActiveControl = control;
            }
        }

        public Button OKButton { get { return btnOK; } } 
        public Button CancelButton { get { return btnCancel; } } 

        /// <summary>
        /// Changes the text of the buttons; must Set the text for all buttons in order of the controls
        /// added to this Dialog (use null for controls you don't want changed)
        /// </summary>
        /// <param name="text"></param>
        public void setButtonText(params string[] text)
        {
            // The text array must have at least as many entries as the mode has buttons, taken in
            // panel order; fewer entries throws IndexOutOfRangeException. The OK - Ignore Warnings
            // menu item is never renamed here.
            if (buttons == MessageBoxButtons.AbortRetryIgnore)
            {
                btnAbort.Text = text[0];
                btnRetry.Text = text[1];
                btnIgnore.Text = text[2];
            }
            else if (buttons == MessageBoxButtons.OK)
            {
                btnOK.Text = text[0];
            }
            else if (buttons == MessageBoxButtons.OKCancel)
            {
                btnOK.Text = text[0];
                btnCancel.Text = text[1];
            }
            else if (buttons == MessageBoxButtons.RetryCancel)
            {
                btnRetry.Text = text[0];
                btnCancel.Text = text[1];
            }
            else if (buttons == MessageBoxButtons.YesNo)
            {
                btnYes.Text = text[0];
                btnNo.Text = text[1];
            }
            else if (buttons == MessageBoxButtons.YesNoCancel)
            {
                btnYes.Text = text[0];
                btnNo.Text = text[1];
                btnCancel.Text = text[2];
            }            
        }

        private void buttonClicked2(object button, EventArgs e)
        {
            // The menu item is checked by reference like the buttons, so it maps to Ignore even
            // though it belongs to the OK split button.
            if (button == btnOK) lastResult = DialogResult.OK;
            else if (button == miOKIgnoreWarnings) lastResult = DialogResult.Ignore;
            else if (button == btnCancel) lastResult = DialogResult.Cancel;
            else if (button == btnAbort) lastResult = DialogResult.Abort;
            else if (button == btnRetry) lastResult = DialogResult.Retry;
            else if (button == btnIgnore) lastResult = DialogResult.Ignore;
            else if (button == btnYes) lastResult = DialogResult.Yes;
            else if (button == btnNo) lastResult = DialogResult.No;

            // A true return from PerformButtonClicked keeps the dialog open, for example while the
            // content still needs correcting; otherwise hiding or closing ends the modal
            // ShowDialog.
            if (!PerformButtonClicked(this, lastResult, src))
            {
                if (HideOnClose)
                    Hide();
                else
                    Close();
            }
        }

        /// <summary>
        /// Gives the result for Escape and for a dialog closed without a button. AbortRetryIgnore
        /// gives Ignore, YesNo gives No and OK gives OK. OKCancel, RetryCancel and YesNoCancel fall
        /// through to Cancel.
        /// </summary>
        private static DialogResult GetDefaultOption(MessageBoxButtons buttons)
        {
            if (buttons == MessageBoxButtons.AbortRetryIgnore) return DialogResult.Ignore;
            if (buttons == MessageBoxButtons.YesNo) return DialogResult.No;
            if (buttons == MessageBoxButtons.OK) return DialogResult.OK;
            return DialogResult.Cancel;
        }

        public DialogResult ShowDialog()
        {
            return ShowDialog(null, true);
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            return ShowDialog(owner, true);
        }
        
        public virtual DialogResult ShowDialog(IWin32Window owner, bool pack)
        {
            // The reset has to happen before the form is shown, so a dialog shown again does not
            // return the previous run's answer.
            this.lastResult = GetDefaultOption(buttons);
            if (pack)
                Pack();
            // Mono's Windows Forms leaves the owner, passed in or set through Owner, disabled when
            // a modal dialog ends by hiding.
            Control ownerControl = (owner ?? Owner) as Control;
            // Only an owner that was enabled before the dialog opened is re-enabled afterwards; a
            // disabled owner stays disabled.
            bool ownerEnabled = ownerControl != null && ownerControl.Enabled;
            if (owner == null) base.ShowDialog(); else base.ShowDialog(owner);
            if (ownerEnabled) ownerControl.Enabled = true;

            ActivateOwnerForm();

            // Returns the recorded result rather than the base form's DialogResult.
            return lastResult;
        }

        bool hideCloseButton = false;
        protected override CreateParams CreateParams
        {
            get
            {
                if (hideCloseButton)
                {
                    CreateParams cp = base.CreateParams;
                    // The extra class-style bit is added only when the constructor's
                    // hideCloseButton is true. Otherwise the base parameters pass through
                    // unchanged. The field is set in the constructor, before any window handle is
                    // created.
                    cp.ClassStyle = cp.ClassStyle | 0x200;
                    return cp;
                }
                else
                    return base.CreateParams;
            }
        }
    }
}
