/*
 * Shows one file of a folder at a time in a window. Open lists the folder's readable files in name
 * order and hands them to the loader, whose Updated callbacks queue a repaint on the window's
 * thread; OnPaint then asks the loader for the drawee of Current and draws it. Keys move Current
 * through Files, act on the shown drawee or switch the loader's shared flags, and each handled key
 * ends in a repaint. The static constructor fills the loader's extension lists before any window
 * opens a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
		internal Help Help;
		internal SaveFileDialog SaveFileDialog = new() { Filter = "PNG|*.png|BMP|*.bmp|JPEG|*.jpg;*.jpeg|GIF|*.gif|TIFF|*.tif;*.tiff" };
		internal OpenFileDialog OpenFileDialog = new();
		/// <summary>
		/// Kept in the order of the save filter, whose FilterIndex counts from 1: index 2, BMP,
		/// picks SaveFormats[1], which is Bmp.
		/// </summary>
		static readonly ImageFormat[] SaveFormats = { ImageFormat.Png, ImageFormat.Bmp, ImageFormat.Jpeg, ImageFormat.Gif, ImageFormat.Tiff };

		static MainForm()
		{
			AsyncDraweeLoader.ReadableImageExtList.AddRange(new[] { ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".ico", ".webp" });
			AsyncDraweeLoader.ReadableTextExtList.Add(".txt");
			// Built from the two lists as they stand here, so an extension added to them later is
			// not readable.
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
			// Extensions are lowered before the check, so "A.PNG" is listed. If Current itself is
			// not listed, IndexOf gives -1 in the key handler, PageUp does nothing and PageDown
			// goes to Files[0].
			this.Files = Directory.GetFiles(Path.GetDirectoryName(this.Current))
				.Where(file => AsyncDraweeLoader.ReadableExtList.Contains(Path.GetExtension(file).ToLower()))
				.OrderBy(file => file).ToList();
			using (var foreground = new SolidBrush(this.ForeColor))
				this.Loader.Start(this.Updated, this.Handle, this.BackColor, this.Font, foreground, this.Files.ToArray());
			this.Invalidate();
		}

		private void Updated(IAsyncDrawee drawee)
		{
			// BeginInvoke needs a window handle, so a callback that comes before the handle exists
			// is dropped.
			if (this.IsHandleCreated) this.BeginInvoke(new MethodInvoker(this.Invalidate));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			var drawee = this.Loader.Get(this.Current);
			// Calc is called on every paint, before Rectangle is read as the target of the draw.
			drawee.Calc();
			drawee.Draw(e.Graphics, drawee.Rectangle);
		}

		internal void MainForm_KeyDown(object sender, KeyEventArgs e)
		{
			var drawee = this.Loader.Get(this.Current);
			int index = this.Files.IndexOf(this.Current);
			switch (e.KeyData)
			{
				case Keys.PageUp: if (index > 0) this.Current = this.Files[index - 1]; break;
				case Keys.PageDown: if (index + 1 < this.Files.Count) this.Current = this.Files[index + 1]; break;
				case Keys.F1:
					if (this.Help == null)
					{
						this.Help = new Help();
						// Mono leaves the keys with a tool window that hides, so the main window takes them back.
						this.Help.VisibleChanged += (_sender, _e) => { if (!this.Help.Visible) this.Focus(); };
					}
					this.Help.Show();
					break;
				// A true Animation stops; false or null starts.
				case Keys.D1: if (drawee.Animation.GetValueOrDefault()) drawee.StopAnimate(); else drawee.Animate(); break;
				case Keys.D2: if (drawee.Animation.HasValue) drawee.Frame -= 1; break;
				case Keys.D3: if (drawee.Animation.HasValue) drawee.Frame += 1; break;
				case Keys.D4: drawee.FrameInterval -= 1; break;
				case Keys.D5: drawee.FrameInterval += 1; break;
				// libgdiplus flips a bitmap that has been drawn without its drawn copy, so a flip is made
				// of two rotations, which give the same picture under GDI+ too.
				case Keys.H: drawee.RotateFlip(RotateFlipType.Rotate90FlipNone); drawee.RotateFlip(RotateFlipType.Rotate270FlipX); break;
				case Keys.V: drawee.RotateFlip(RotateFlipType.Rotate90FlipNone); drawee.RotateFlip(RotateFlipType.Rotate90FlipX); break;
				case Keys.R: drawee.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
				case Keys.L: drawee.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
				case Keys.Control | Keys.S:
					if (this.SaveFileDialog.ShowDialog(this) == DialogResult.OK) drawee.Save(this.SaveFileDialog.FileName, SaveFormats[this.SaveFileDialog.FilterIndex - 1]);
					break;
				case Keys.Control | Keys.O: if (this.OpenFileDialog.ShowDialog(this) == DialogResult.OK) this.Open(this.OpenFileDialog.FileName); break;
				case Keys.Control | Keys.F2: AsyncDraweeLoader.ShowingFixedDrawee ^= true; break;
				// Reopening the current file lists and loads its folder again under the changed
				// flag.
				case Keys.Control | Keys.F3: AsyncDraweeLoader.ReadingForcedly ^= true; if (this.Current != null) this.Open(this.Current); break;
				// Return skips the repaint: the window is closing, or the key is not handled.
				case Keys.Alt | Keys.Q: this.Close(); return;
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
