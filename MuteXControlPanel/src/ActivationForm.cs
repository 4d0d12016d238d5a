using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MuteXControlPanel
{
    /// <summary>
    /// Asks for a licence key and activates it against the licence server. Only a key the
    /// server accepted, and that was recorded on this computer, sets <see cref="KeyAccepted"/>.
    /// </summary>
    internal sealed class ActivationForm : Form
    {
        private readonly TextBox _txtKey;
        private readonly Label _lblError;
        private readonly Button _btnActivate, _btnClose;
        private bool _busy;

        /// <summary>True once a key has been activated. Read by Program.Main.</summary>
        public bool KeyAccepted;

        /// <param name="licenceTabFirst">A usable seat file exists: a seat sign-in is offered instead of a key.</param>
        public ActivationForm(bool licenceTabFirst)
        {
            Text = "MuteX — Licence Key";
            ClientSize = new Size(460, licenceTabFirst ? 330 : 300);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Brand.CardBg;
            ForeColor = Brand.Ink;
            Padding = new Padding(24);
            Font = new Font("Segoe UI", 9.5f);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            for (int r = 0; r < 6; r++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // filler pushes buttons down
            Controls.Add(layout);

            layout.Controls.Add(new Label { Name = "lblTitle", Text = "Activate MuteX", Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 0);
            layout.Controls.Add(new Label
            {
                Name = "lblExplain",
                Text = "MuteX needs a licence key before it can remove noise on this computer. Enter the key your administrator gave you.",
                ForeColor = Brand.Muted,
                AutoSize = true,
                MaximumSize = new Size(410, 0),
                Margin = new Padding(0, 0, 0, 18),
            }, 0, 1);

            layout.Controls.Add(new Label { Text = "Licence key", AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 2);
            _txtKey = new TextBox { Name = "txtKey", Width = 410, Font = new Font("Segoe UI", 11f), Margin = new Padding(0, 0, 0, 12) };
            _txtKey.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoActivate(); } };
            layout.Controls.Add(_txtKey, 0, 3);

            _lblError = new Label { Name = "lblError", ForeColor = Brand.Bad, AutoSize = true, MaximumSize = new Size(410, 0), Margin = new Padding(0, 0, 0, 10) };
            layout.Controls.Add(_lblError, 0, 4);

            if (licenceTabFirst)
            {
                // Closing without a key is what tells Program to go on to the seat sign-in.
                var lnkSeat = new LinkLabel { Name = "lnkSeat", Text = "Sign in with a seat instead", AutoSize = true, LinkColor = Brand.Orange, Margin = new Padding(0) };
                lnkSeat.LinkClicked += (s, e) => { if (!_busy) { KeyAccepted = false; Close(); } };
                layout.Controls.Add(lnkSeat, 0, 5);
            }

            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            _btnClose = new Button { Name = "btnClose", Text = "Exit", Width = 100, Height = 34 };
            _btnClose.Click += (s, e) => { KeyAccepted = false; Close(); };
            _btnActivate = new Button
            {
                Name = "btnActivate",
                Text = "Activate",
                Width = 120,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Brand.Orange,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9.5f),
                Margin = new Padding(0, 0, 10, 0),
            };
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.Click += (s, e) => DoActivate();
            btnRow.Controls.Add(_btnClose);
            btnRow.Controls.Add(_btnActivate);
            Controls.Add(btnRow);

            // Opened from the Licence page it is modal and closing only returns there; at start-up
            // closing it ends the program, so the button says so.
            Shown += (s, e) => { if (Modal) _btnClose.Text = "Close"; _txtKey.Focus(); };
            // A save to license.dat may be in progress; the server calls time out on their own.
            FormClosing += (s, e) => { if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        }

        /// <summary>
        /// Activation talks to the server (up to 20 s per call), so it runs on a worker thread
        /// and the window keeps painting; the answer comes back through BeginInvoke.
        /// </summary>
        void DoActivate()
        {
            if (_busy) return;
            _busy = true;
            _btnActivate.Enabled = _btnClose.Enabled = _txtKey.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _lblError.ForeColor = Brand.Muted;
            _lblError.Text = "Contacting the licence server…";
            string key = _txtKey.Text;

            var t = new Thread(() =>
            {
                string error;
                LicenseSnapshot snap = null;
                try { snap = LicenseService.Activate(key, out error); }
                catch (Exception ex) { error = "The licence could not be activated: " + ex.Message; }
                try { BeginInvoke((Action)(() => Finish(snap, error))); }
                catch (InvalidOperationException) { } // window already gone
            });
            t.IsBackground = true;
            t.Name = "MuteX activate";
            t.Start();
        }

        void Finish(LicenseSnapshot snap, string error)
        {
            _busy = false;
            Cursor = Cursors.Default;
            // Same rule as --activate: an empty reason AND an activated record, never one alone.
            if (string.IsNullOrEmpty(error) && snap != null && snap.Record.IsActivated)
            {
                KeyAccepted = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _btnActivate.Enabled = _btnClose.Enabled = _txtKey.Enabled = true;
            _lblError.ForeColor = Brand.Bad;
            _lblError.Text = string.IsNullOrEmpty(error) ? "The licence could not be activated." : error;
            _txtKey.SelectAll();
            _txtKey.Focus();
        }
    }
}
