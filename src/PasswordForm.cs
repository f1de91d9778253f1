/*
 * Shows the exit dialog that asks for the management password and records the result in Unlocked,
 * which the caller reads after the dialog closes. The constructor lays out one card with a title,
 * a prompt, a masked text box, an error label and two buttons. Enter runs Check and Escape closes
 * the dialog without unlocking. Check compares the typed text with Cfg.Password. A match sets
 * Unlocked and closes the dialog; a mismatch shows an error, selects the typed text and writes a
 * log entry.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalnoVel
{
    /// <summary>
    /// 关闭软件前的密码确认窗口，含「关闭软件」标题。
    /// </summary>
    internal class PasswordForm : Form
    {
        /// <summary>
        /// Only a matching password in Check sets this. Cancel, Escape or the title-bar close
        /// button all leave it false, so callers treat anything but true as a refusal.
        /// </summary>
        public bool Unlocked { get; private set; }

        private readonly TextBox _txt = new TextBox();
        /// <summary>
        /// The label starts with no text, so nothing shows until the first wrong attempt. Later
        /// attempts do not clear the message.
        /// </summary>
        private readonly Label _err = new Label();

        public PasswordForm()
        {
            Text = "关闭软件";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(420, 264);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            BackColor = Theme.Paper;

            // ---- 窗口卡片 ----
            var card = Theme.Card(20, 18, 380, 228);

            var title = new Label
            {
                Left = 24, Top = 20, AutoSize = true,
                Text = "关闭软件", ForeColor = Theme.Ink, Font = Theme.Disp(15, true)
            };

            var sub = new Label
            {
                Left = 24, Top = 56, AutoSize = true,
                Text = "请输入管理密码以关闭学生呼叫台",
                ForeColor = Theme.Ink2, Font = Theme.Body(9f)
            };

            // ---- 密码输入 ----
            _txt.Left = 1;
            // Left and Top are relative to the bordered wrapper, not the card: inside its 1 px
            // border. The wrapper itself is placed at 96 on the card.
            _txt.Top = 1;
            // The wrapper below is 332 wide and sits at 24 on the card, so the input area stays
            // inside the 380-wide card.
            _txt.Width = 328;
            _txt.PasswordChar = '●';
            var inputWrap = Theme.BorderedInput(_txt, 332);
            inputWrap.Left = 24;
            inputWrap.Top = 96;

            _err.Left = 24;
            _err.Top = 140;
            _err.AutoSize = true;
            _err.ForeColor = Theme.SealDeep;
            _err.Font = Theme.Body(9.0f);

            // ---- 图章按钮 ----
            var ok = Theme.SealButton("确认关闭", 100, 38);
            ok.Left = 256;
            ok.Top = 172;
            ok.Click += (s, e) => Check();

            var cancel = Theme.QuietButton("取 消", 76, 38);
            // The button is placed relative to ok: 256 - 76 - 12 = 168, which leaves a 12 px gap
            // before the confirm button.
            cancel.Left = ok.Left - cancel.Width - 12;
            cancel.Top = 172;
            cancel.Click += (s, e) => Close();

            // These let Enter anywhere in the dialog run Check and let Escape click cancel,
            // without either button having focus.
            AcceptButton = ok;
            CancelButton = cancel;

            card.Controls.Add(title);
            card.Controls.Add(sub);
            card.Controls.Add(inputWrap);
            card.Controls.Add(_err);
            card.Controls.Add(ok);
            card.Controls.Add(cancel);

            Controls.Add(card);
        }

        private void Check()
        {
            // Uses ordinal string equality, so case and surrounding spaces must match exactly
            // because nothing is trimmed.
            if (_txt.Text == Cfg.Password)
            {
                Unlocked = true;
                Close();
            }
            else
            {
                _err.Text = "密码不正确";
                // Selecting the wrong entry lets the next keystroke replace it.
                _txt.SelectAll();
                Log.W("exit", "关闭密码输入错误");
            }
        }
    }
}
