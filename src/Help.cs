/*
 * Shows a fixed list of mouse and key bindings, in Japanese, in a read-only text box that fills a
 * resizable tool window. The text is built when the form loads. A close by the user, or Alt+Q,
 * only hides the form, so the same instance can be shown again.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System;
using System.Drawing;
using System.Text;

namespace WhatWatchersWant
{
	public class Help : Form
	{
		private IContainer components;
		private TextBox textBox;

		public Help()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Each binding is one line, and the Ctrl/Shift note at the top applies to the entries
		/// marked as combinable. Select gives the text box focus so its KeyUp handler receives
		/// Alt+Q.
		/// </summary>
		private void Help_Load(object sender, EventArgs e)
		{
			var help = new StringBuilder();
			help.AppendLine("※ Ctrl/Shift の組み合わせが可能な場合、変化量がそれに応じて変化");
			help.AppendLine("左クリック＋移動: ウィンドウ移動");
			help.AppendLine("右クリック＋移動: スクロール");
			help.AppendLine("左クリック＋右クリック: システム情報表示の ON/OFF");
			help.AppendLine("中クリック＋左クリック＋右クリック: プログラム終了");
			help.AppendLine("左ダブルクリック: 最大化");
			help.AppendLine("右ダブルクリック: 最小化");
			help.AppendLine("中ダブルクリック: フルスクリーン");
			help.AppendLine("ホイール: 縦スクロール");
			help.AppendLine("ホイール＋中クリック: 横スクロール");
			help.AppendLine("ホイール＋右クリック: 画像変更");
			help.AppendLine("ホイール＋左クリック: ズームイン/アウト");
			help.AppendLine("F1: ヘルプ（これ）");
			help.AppendLine("F3 - F10: 補間レベルを指定");
			help.AppendLine("F12: 最前面表示の ON/OFF");
			help.AppendLine("Tab: システム情報表示の ON/OFF");
			help.AppendLine("Enter: フルスクリーン");
			help.AppendLine("1: (アニメ用)停止・再生");
			help.AppendLine("2: (アニメ用)前の画像");
			help.AppendLine("3: (アニメ用)次の画像");
			help.AppendLine("4: (アニメ用)インターバルをデクリメント");
			help.AppendLine("5: (アニメ用)インターバルをインクメント");
			help.AppendLine("6: (アニメ用)インターバルを設定");
			help.AppendLine("H: 左右反転");
			help.AppendLine("V: 上下反転");
			help.AppendLine("R: 右に回転");
			help.AppendLine("L: 左に回転");
			help.AppendLine("←↑→↓: スクロール（Ctrl/Shift の組み合わせ可）");
			help.AppendLine("PageUp, PageDown: 同フォルダ内での画像変更（Ctrl/Shift の組み合わせ可）");
			help.AppendLine("Home: 画像番号を一番最初にする");
			help.AppendLine("End: 画像番号を一番最後にする");
			help.AppendLine("Alt + ←↑→↓: 指定方向へズーム（Ctrl/Shift の組み合わせ可）");
			help.AppendLine("Alt + PageUp, PageDown: ズームイン/アウト（Ctrl/Shift の組み合わせ可）");
			help.AppendLine("Alt + Home: 等倍");
			help.AppendLine("Alt + End: 現在の倍率を縦横掛けて平方根した物に合わせる");
			help.AppendLine("Alt + N: 最小化");
			help.AppendLine("Alt + Q: プログラム終了");
			help.AppendLine("Alt + R: 元のサイズに戻す");
			help.AppendLine("Alt + X: 最大化");
			help.AppendLine("Ctrl + F2: 読み込み中/失敗時の固定画像表示 ON/OFF");
			help.AppendLine("Ctrl + F3: 読み込み不可ファイルの強制的読み込み ON/OFF");
			help.AppendLine("Ctrl + F4: テキストの読み込み ON/OFF");
			help.AppendLine("Ctrl + F5: 背景色を黒にする");
			help.AppendLine("Ctrl + F6: 背景色を灰色にする");
			help.AppendLine("Ctrl + F7: 背景色を白にする");
			help.AppendLine("Ctrl + F8: 背景色を自分で設定する");
			help.AppendLine("Ctrl + F9: 読み込み可能な画像ファイルの拡張子を設定");
			help.AppendLine("Ctrl + F10: 読み込み可能なテキストファイルの拡張子を設定");
			help.AppendLine("Ctrl + F12: ボーダー表示の ON/OFF");
			help.AppendLine("Ctrl + N: 何も表示しない状態にする");
			help.AppendLine("Ctrl + O: ファイルを開く");
			help.AppendLine("Ctrl + S: 画像を保存");
			help.AppendLine("Ctrl + 1: ソート　作成日");
			help.AppendLine("Ctrl + 2: ソート　更新日");
			help.AppendLine("Ctrl + 3: ソート　アクセス日");
			help.AppendLine("Ctrl + 4: ソート　サイズ");
			help.AppendLine("Ctrl + 5: ソート　名前");
			help.AppendLine("Ctrl + 6: ソート　拡張子");
			help.AppendLine("Ctrl + 0: ソート　無し");
			help.AppendLine("Ctrl + -: 昇順ソート、降順ソートの切り替え");
			this.textBox.Text = help.ToString();
			this.textBox.Select();
		}

		private void Help_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Only a close started by the user becomes a hide; closes for other reasons, such as
			// the application exiting, go ahead.
			if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; this.Visible = false; }
		}

		private void textBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Hides rather than closes, in line with the FormClosing handler.
			if (e.KeyCode == Keys.Q && e.Alt) this.Visible = false;
		}

		protected override void Dispose(bool disposing)
		{
			// Frees any designer components, then lets Form free its controls, including the text
			// box.
			if (disposing && this.components != null) this.components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout is suspended while the text box and form are set up. StartPosition Manual leaves
		/// placement to whatever Location is set before the form is shown, and AutoScaleMode Font
		/// scales the 624x266 client area with the font.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBox = new TextBox();
			this.SuspendLayout();
			this.textBox.Dock = DockStyle.Fill;
			this.textBox.Font = new Font("ＭＳ ゴシック", 9F, FontStyle.Regular, GraphicsUnit.Point, 128);
			this.textBox.Location = new Point(0, 0);
			this.textBox.Multiline = true;
			this.textBox.Name = "textBox";
			this.textBox.ReadOnly = true;
			this.textBox.ScrollBars = ScrollBars.Vertical;
			this.textBox.Size = new Size(624, 266);
			this.textBox.TabIndex = 0;
			this.textBox.KeyUp += new KeyEventHandler(this.textBox_KeyUp);
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(624, 266);
			this.Controls.Add(this.textBox);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.Name = "Help";
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "Help";
			this.FormClosing += new FormClosingEventHandler(this.Help_FormClosing);
			this.Load += new EventHandler(this.Help_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
