using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhatWatchersWant.Tests
{
	public class MainFormTests : IDisposable
	{
		internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose() => Directory.Delete(Folder, true);

		internal string Picture(string name, Color color, ImageFormat format = null)
		{
			using (var bitmap = new Bitmap(3, 2))
			{
				using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
				bitmap.Save(Path.Combine(Folder, name), format ?? ImageFormat.Png);
			}
			return Path.Combine(Folder, name);
		}

		internal string File(string name, string text = null)
		{
			string path = Path.Combine(Folder, name);
			if (text == null) System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), path);
			else System.IO.File.WriteAllText(path, text);
			return path;
		}

		/// <summary>Waits until the loader has settled every file of the window's list, pumping the window's messages.</summary>
		internal static MainForm Loaded(MainForm form)
		{
			Assert.True(SpinWait.SpinUntil(() =>
			{
				Application.DoEvents();
				return form.Files.All(file => !form.Loader.IsExist(file) || form.Loader.IsLoaded(file));
			}, 10000));
			return form;
		}

		internal static Bitmap Drawn(MainForm form)
		{
			var bitmap = new Bitmap(form.Width, form.Height);
			form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
			return bitmap;
		}

		[Fact]
		public void OpeningAPngDrawsItAtTheTopLeft()
		{
			using (var form = Loaded(new MainForm(Picture("a.png", Color.Red))))
			using (var drawn = Drawn(form))
			{
				Assert.Equal(new Rectangle(0, 0, 3, 2), form.Loader.Get(form.Current).Rectangle);
				Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(2, 1).ToArgb());
				Assert.Equal(form.BackColor.ToArgb(), drawn.GetPixel(3, 2).ToArgb());
			}
		}

		[Fact]
		public void PageUpAndPageDownStepThroughTheReadableFilesInNameOrder()
		{
			string a = Picture("a.png", Color.Red), c = Picture("c.bmp", Color.Blue, ImageFormat.Bmp);
			File("b.dat", "not listed");
			using (var form = Loaded(new MainForm(a)))
			{
				Assert.Equal(new[] { a, c }, form.Files);
				foreach (var (key, shown) in new[] { (Keys.PageUp, a), (Keys.PageDown, c), (Keys.PageDown, c), (Keys.PageUp, a) })
				{
					form.MainForm_KeyDown(form, new KeyEventArgs(key));
					Assert.Equal(shown, form.Current);
				}
				form.MainForm_KeyDown(form, new KeyEventArgs(Keys.PageDown));
				using (var drawn = Drawn(form)) Assert.Equal(Color.Blue.ToArgb(), drawn.GetPixel(0, 0).ToArgb());
			}
		}

		[Fact]
		public void TextIsDrawnInTheWindowsColoursAndAnEmptyFileAsOnePixel()
		{
			string text = File("a.txt", "MMMM"), empty = File("b.txt", "");
			using (var form = Loaded(new MainForm(text)))
			using (var drawn = Drawn(form))
			{
				var rectangle = form.Loader.Get(text).Rectangle;
				var pixels = Enumerable.Range(0, rectangle.Width * rectangle.Height).Select(i => drawn.GetPixel(i % rectangle.Width, i / rectangle.Width).ToArgb()).ToList();
				Assert.Equal(form.BackColor.ToArgb(), pixels[0]);
				Assert.Contains(form.ForeColor.ToArgb(), pixels);
				Assert.Equal(new Size(1, 1), form.Loader.Get(empty).Rectangle.Size);
			}
		}

		[Fact]
		public void AnUndecodableFileIsDroppedAndAnIconGoesThroughItsThumbnail()
		{
			string bad = File("bad.png", "not a picture"), icon = File("icon.ico");
			using (var form = Loaded(new MainForm(icon)))
			using (var drawn = Drawn(form))
			{
				Assert.False(form.Loader.IsExist(bad));
				Assert.IsType<AsyncDraweeEmpty>(form.Loader.Get(bad));
				Assert.Equal(new Size(4, 4), form.Loader.Get(icon).Rectangle.Size);
				Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(3, 3).ToArgb());
			}
		}

		[Fact]
		public void ASecondStartReplacesTheFirstSetOfFiles()
		{
			string first = Picture("a.png", Color.Red);
			string second = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "next")).FullName, "b.png");
			System.IO.File.Copy(first, second);
			using (var form = Loaded(new MainForm(first)))
			{
				form.Open(second);
				Loaded(form);
				Assert.False(form.Loader.IsExist(first));
				Assert.True(form.Loader.IsLoaded(second));
			}
		}

		[Fact]
		public void AStillWebPIsShownThroughTheDecoder()
		{
			using (var form = Loaded(new MainForm(File("still.webp"))))
			using (var drawn = Drawn(form))
			{
				Assert.Null(form.Loader.Get(form.Current).Animation);
				Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(3, 3).ToArgb());
			}
		}

		[Fact]
		public void AnAnimatedWebPPlaysFromTheFrameTimer()
		{
			using (var form = Loaded(new MainForm(File("anim.webp"))))
			{
				var drawee = form.Loader.Get(form.Current);
				Assert.True(drawee.Animation);
				Assert.Equal(3, drawee.NumberFrames);
				var shown = new HashSet<int>();
				SpinWait.SpinUntil(() => { using (var drawn = Drawn(form)) return shown.Add(drawn.GetPixel(0, 0).ToArgb()) && shown.Count == 3; }, 5000);
				Assert.Equal(new HashSet<int> { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb() }, shown);
			}
		}
	}
}
