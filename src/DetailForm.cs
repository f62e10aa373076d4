/*
 * Builds a resizable, read-only text viewer dialog that shows the given text above a bottom button
 * bar for closing, copying the text and opening the event viewer console through Secure.Launch.
 * Every pixel size passes through U, which multiplies by scale and rounds, so at scale 1.5 the 860
 * by 580 client area becomes 1290 by 870. When action is given, an extra button closes the dialog
 * with DialogResult.Retry, so the caller can tell it apart from close, which returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcCheck
{
    class DetailForm : Form
    {
        public DetailForm( string title, string text, Font font, float scale, string action = null ) {
            // Rounds instead of truncating, so U(12) at scale 1.1 gives 13.2 and then 13.
            Func<int, int> U = px => (int)Math.Round( px * scale );
            Text = title;
            Font = font;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size( U( 860 ), U( 580 ) );
            MinimizeBox = false;
            ShowIcon = false;
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None, Text = text };
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding( U( 12 ) ), BackColor = Color.White };
            body.Controls.Add( box );
            // RightToLeft flow places the first added control at the right edge, so close ends up
            // rightmost, with copy, events and the optional action button to its left.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding( U( 8 ) ), BackColor = Color.FromArgb( 243, 246, 248 ) };
            var close = new Button { Text = "닫기", AutoSize = true, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System };
            var copy = new Button { Text = "복사", AutoSize = true, FlatStyle = FlatStyle.System };
            var events = new Button { Text = "이벤트 뷰어 열기", AutoSize = true, FlatStyle = FlatStyle.System };
            // Copies the text argument rather than the box contents, and the changed caption is
            // never reset.
            copy.Click += ( s, e ) => { Clipboard.SetText( text ); copy.Text = "복사됨"; };
            events.Click += ( s, e ) => {
                // The console path is quoted so it stays one argument if it contains spaces, and a
                // failure shows a message box owned by this dialog instead of leaving the handler.
                try { Secure.Launch( Secure.Tool( "mmc.exe" ), "\"" + Secure.Tool( "eventvwr.msc" ) + "\"", null ); }
                catch( Exception ex ) { MessageBox.Show( this, "실행하지 못했습니다: " + ex.Message, "오류" ); }
            };
            bar.Controls.Add( close );
            bar.Controls.Add( copy );
            bar.Controls.Add( events );
            if( action != null )
                bar.Controls.Add( new Button { Text = action, AutoSize = true, DialogResult = DialogResult.Retry, FlatStyle = FlatStyle.System } );
            // Both Enter and Escape press close, so either key ends the dialog with OK.
            AcceptButton = close;
            CancelButton = close;
            // Body is added before bar because WinForms docks the last added control first, so bar
            // takes the bottom strip and the Fill panel gets the rest.
            Controls.Add( body );
            Controls.Add( bar );
            // Clears the selection the TextBox would otherwise show on first display and moves
            // focus to close.
            Shown += ( s, e ) => { box.SelectionStart = 0; box.SelectionLength = 0; close.Focus(); };
        }
    }
}
