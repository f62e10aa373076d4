/*
 * Shows a fixed-size dialog where the user picks one DiskTarget from a drop-down, with the entry
 * whose Letters contain systemLetter preselected, and exposes the choice through Selected after
 * the dialog closes. Combo items are added in list order, so each combo index matches the same
 * index in targets, and both Selected and UpdateHint rely on this. The hint below the list is
 * refreshed on every selection change and describes one of two test approaches, depending on
 * whether the chosen target has a VolumeRoot.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PcCheck
{
    class DiskSelectForm : Form
    {
        readonly ComboBox combo;
        readonly Label hint;
        readonly List<DiskTarget> targets;

        public DiskTarget Selected {
            // Maps the combo index back into targets and returns null instead of throwing when
            // nothing is selected, for example index -1 on an empty list.
            get { int i = combo.SelectedIndex; return (i >= 0 && i < targets.Count) ? targets[i] : null; }
        }

        public DiskSelectForm( List<DiskTarget> targets, string systemLetter, Font font, float scale ) {
            this.targets = targets;
            System.Func<int, int> U = px => (int)System.Math.Round( px * scale );
            Text = "테스트할 저장장치 선택";
            Font = font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size( U( 560 ), U( 150 ) );
            var lead = new Label { Text = "테스트할 저장장치를 고르세요:", AutoSize = true, Location = new Point( U( 14 ), U( 14 ) ) };
            combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point( U( 14 ), U( 40 ) ), Width = U( 532 ) };
            // Falls back to the first target when none matches; if several match, the loop keeps
            // the last one.
            int def = 0;
            for( int i = 0; i < targets.Count; i++ ) {
                combo.Items.Add( targets[i].Display );
                // The comparison ignores case, so a lowercase systemLetter still matches an
                // uppercase entry.
                if( systemLetter != null && targets[i].Letters.Exists( z => string.Equals( z, systemLetter, System.StringComparison.OrdinalIgnoreCase ) ) )
                    def = i;
            }
            // The guard matters because setting index 0 on an empty combo throws; with no targets,
            // Selected stays null even after OK.
            if( combo.Items.Count > 0 ) combo.SelectedIndex = def;
            hint = new Label { AutoSize = false, Location = new Point( U( 14 ), U( 74 ) ), Size = new Size( U( 532 ), U( 34 ) ),
                ForeColor = Color.FromArgb( 90, 90, 90 ) };
            // The handler is attached only after hint exists, since UpdateHint writes to it, and
            // the explicit call fills the hint for the initial selection.
            combo.SelectedIndexChanged += ( s, e ) => UpdateHint();
            UpdateHint();
            var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point( U( 386 ), U( 112 ) ), Width = U( 76 ), FlatStyle = FlatStyle.System };
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point( U( 470 ), U( 112 ) ), Width = U( 76 ), FlatStyle = FlatStyle.System };
            Controls.Add( lead );
            Controls.Add( combo );
            Controls.Add( hint );
            Controls.Add( ok );
            Controls.Add( cancel );
            // Enter triggers ok and Escape triggers cancel, returning OK or Cancel to the caller.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Sets empty text when nothing is selected; otherwise the text depends only on whether
        /// VolumeRoot is null.
        /// </summary>
        void UpdateHint() {
            DiskTarget t = Selected;
            if( t == null ) { hint.Text = ""; return; }
            hint.Text = ( t.VolumeRoot != null )
                ? "쓰기/읽기 무결성 + 속도 테스트 (임시 파일 사용, 기존 데이터 안전)"
                : "문자 없음 → 임시 마운트 후 쓰기/읽기 검사 (불가 시 읽기 전용, 데이터 안전)";
        }
    }
}
