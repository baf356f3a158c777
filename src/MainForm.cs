using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WhatWatchersWant
{
	public class MainForm : Form
	{
		internal AsyncDraweeLoader Loader = new();
		internal List<string> Files = new();
		internal string Current;

		static MainForm()
		{
			AsyncDraweeLoader.ReadableImageExtList.AddRange(new[] { ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".ico", ".webp" });
			AsyncDraweeLoader.ReadableTextExtList.Add(".txt");
			AsyncDraweeLoader.ReadableExtList.AddRange(AsyncDraweeLoader.ReadableImageExtList.Concat(AsyncDraweeLoader.ReadableTextExtList));
			AsyncDraweeLoader.NeedThumbnailExtList.Add(".ico");
		}

		public MainForm(params string[] args)
		{
			this.ClientSize = new Size(800, 600);
			this.Text = "3-Ws";
			this.DoubleBuffered = true;
			this.KeyDown += new KeyEventHandler(this.MainForm_KeyDown);
			if (args.Length > 0) this.Open(args[0]);
		}

		internal void Open(string filename)
		{
			this.Current = Path.GetFullPath(filename);
			this.Files = Directory.GetFiles(Path.GetDirectoryName(this.Current))
				.Where(file => AsyncDraweeLoader.ReadableExtList.Contains(Path.GetExtension(file).ToLower()))
				.OrderBy(file => file).ToList();
			using (var foreground = new SolidBrush(this.ForeColor))
				this.Loader.Start(this.Updated, this.Handle, this.BackColor, this.Font, foreground, this.Files.ToArray());
			this.Invalidate();
		}

		private void Updated(IAsyncDrawee drawee)
		{
			if (this.IsHandleCreated) this.BeginInvoke(new MethodInvoker(this.Invalidate));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			var drawee = this.Loader.Get(this.Current);
			drawee.Calc();
			drawee.Draw(e.Graphics, drawee.Rectangle);
		}

		internal void MainForm_KeyDown(object sender, KeyEventArgs e)
		{
			int index = this.Files.IndexOf(this.Current);
			switch (e.KeyData)
			{
				case Keys.PageUp: if (index > 0) this.Current = this.Files[index - 1]; break;
				case Keys.PageDown: if (index + 1 < this.Files.Count) this.Current = this.Files[index + 1]; break;
				default: return;
			}
			this.Invalidate();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			this.Loader.Dispose();
			base.OnFormClosed(e);
		}
	}
}
