/*
 * Drives MainForm in the same process with xUnit and checks what it lists, draws and does on each
 * key. Each test instance makes its own random temp folder, and Dispose deletes it and resets the
 * loader's two static flags; tests run one at a time because those flags and the extension lists
 * are shared. Helpers write small pictures or copy files from the data folder, wait for the loader
 * while pumping messages, call the key handler directly, accept modal dialogs from a timer and
 * read pixels through DrawToBitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhatWatchersWant.Tests
{
	public class MainFormTests : IDisposable
	{
		internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			// F2 and F3 tests toggle these static flags, so they are put back for the next test.
			AsyncDraweeLoader.ShowingFixedDrawee = AsyncDraweeLoader.ReadingForcedly = false;
			Directory.Delete(Folder, true);
		}

		internal string Picture(string name, Color color, ImageFormat format = null)
		{
			// A 3 by 2 picture in one colour with a black top-left pixel, so a rotation or flip
			// can be located by where the black lands; pixel (2,1) is always the colour.
			using (var bitmap = new Bitmap(3, 2))
			{
				using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
				bitmap.SetPixel(0, 0, Color.Black);
				bitmap.Save(Path.Combine(Folder, name), format ?? ImageFormat.Png);
			}
			return Path.Combine(Folder, name);
		}

		internal string File(string name, string text = null)
		{
			string path = Path.Combine(Folder, name);
			// With no text the file is copied from the data folder beside the test assembly.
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
				// Settled means every listed file is either unknown to the loader or loaded;
				// DoEvents lets the queued repaints run, and after 10 seconds the assert fails.
				return form.Files.All(file => !form.Loader.IsExist(file) || form.Loader.IsLoaded(file));
			}, 10000));
			return form;
		}

		internal static void Press(MainForm form, params Keys[] keys)
		{
			// Calls the handler directly, without going through the window's messages.
			foreach (var key in keys) form.MainForm_KeyDown(form, new KeyEventArgs(key));
		}

		/// <summary>Presses the keys while a timer accepts the dialog that they open.</summary>
		internal static void Accept(MainForm form, params Keys[] keys)
		{
			using (var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
			{
				// The dialog's ShowDialog runs its own message loop, so the tick fires during it
				// and clicks the accept button of the first modal form.
				timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal)?.AcceptButton.PerformClick();
				Press(form, keys);
			}
		}

		/// <summary>The drawn pixels of the shown drawee, row by row.</summary>
		internal static List<int> Shown(MainForm form)
		{
			var rectangle = form.Loader.Get(form.Current).Rectangle;
			using (var drawn = Drawn(form))
				return Enumerable.Range(0, rectangle.Width * rectangle.Height).Select(i => drawn.GetPixel(i % rectangle.Width, i / rectangle.Width).ToArgb()).ToList();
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
				// (2,1) is the last pixel of the 3 by 2 picture and (3,2) lies just past it
				// diagonally, so it shows the back colour.
				Assert.Equal(form.BackColor.ToArgb(), drawn.GetPixel(3, 2).ToArgb());
			}
		}

		[Fact]
		public void PageUpAndPageDownStepThroughTheReadableFilesInNameOrder()
		{
			string a = Picture("a.png", Color.Red), c = Picture("c.bmp", Color.Blue, ImageFormat.Bmp);
			// The .dat file is not listed, so the list holds only a and c; PageUp on the first
			// file and PageDown on the last leave Current as it is.
			File("b.dat", "not listed");
			using (var form = Loaded(new MainForm(a)))
			{
				Assert.Equal(new[] { a, c }, form.Files);
				foreach (var (key, shown) in new[] { (Keys.PageUp, a), (Keys.PageDown, c), (Keys.PageDown, c), (Keys.PageUp, a) })
				{
					Press(form, key);
					Assert.Equal(shown, form.Current);
				}
				Press(form, Keys.PageDown);
				using (var drawn = Drawn(form)) Assert.Equal(Color.Blue.ToArgb(), drawn.GetPixel(2, 1).ToArgb());
			}
		}

		[Fact]
		public void TextIsDrawnInTheWindowsColoursAndAnEmptyFileAsOnePixel()
		{
			string text = File("a.txt", "MMMM"), empty = File("b.txt", "");
			using (var form = Loaded(new MainForm(text)))
			{
				var shown = Shown(form);
				// shown[0] is the top-left pixel, expected to be the back colour.
				Assert.Equal(form.BackColor.ToArgb(), shown[0]);
				Assert.Contains(form.ForeColor.ToArgb(), shown);
				// The empty file is not the one shown, yet the loader has already sized it.
				Assert.Equal(new Size(1, 1), form.Loader.Get(empty).Rectangle.Size);
			}
		}

		[Fact]
		public void AnUndecodableFileIsDroppedAndAnIconGoesThroughItsThumbnail()
		{
			string bad = File("bad.png", "not a picture"), text = File("gone.txt", "MMMM"), icon = File("icon.ico");
			using (var form = Loaded(new MainForm(icon)))
			{
				using (var drawn = Drawn(form))
				{
					Assert.False(form.Loader.IsExist(bad));
					// A file that will not decode is no longer known to the loader and Get returns
					// an empty drawee for it.
					Assert.IsType<AsyncDraweeEmpty>(form.Loader.Get(bad));
					Assert.Equal(new Size(4, 4), form.Loader.Get(icon).Rectangle.Size);
					Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(3, 3).ToArgb());
				}
				// Files deleted after the listing: a picture is dropped, a text file shows that it was not found.
				System.IO.File.Delete(bad);
				System.IO.File.Delete(text);
				using (var foreground = new SolidBrush(form.ForeColor))
					form.Loader.Start(_ => { }, form.Handle, form.BackColor, form.Font, foreground, form.Files.ToArray());
				Assert.False(Loaded(form).Loader.IsExist(bad));
				Assert.True(form.Loader.IsLoaded(text));
			}
		}

		[Fact]
		public void ASecondStartReplacesTheFirstSetOfFiles()
		{
			string first = Picture("a.png", Color.Red);
			// The copy sits in a subfolder, so opening it lists a different folder without the
			// first file.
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
				// A still picture has a null Animation.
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
				// Collects the distinct colours of pixel (0,0) until three have been seen or 5
				// seconds pass; a repeated colour makes Add return false, so the wait goes on.
				SpinWait.SpinUntil(() => { using (var drawn = Drawn(form)) return shown.Add(drawn.GetPixel(0, 0).ToArgb()) && shown.Count == 3; }, 5000);
				Assert.Equal(new HashSet<int> { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb() }, shown);
			}
		}

		[Fact]
		public void RotatingAndFlippingMoveThePixelsAndSwapTheSize()
		{
			// Each row gives a key, the size after it and where the black pixel should be, applied
			// one after another: R turns 3 by 2 into 2 by 3 with black at (1,0), L turns back to
			// (0,0), H moves it to (2,0) and V to (2,1).
			using (var form = Loaded(new MainForm(Picture("a.png", Color.Red))))
				foreach (var (key, size, black) in new[] { (Keys.R, new Size(2, 3), new Point(1, 0)), (Keys.L, new Size(3, 2), new Point(0, 0)), (Keys.H, new Size(3, 2), new Point(2, 0)), (Keys.V, new Size(3, 2), new Point(2, 1)) })
				{
					Press(form, key);
					using (var drawn = Drawn(form))
					{
						Assert.Equal(size, form.Loader.Get(form.Current).Rectangle.Size);
						Assert.Equal(Color.Black.ToArgb(), drawn.GetPixel(black.X, black.Y).ToArgb());
						// The pixel opposite the black one keeps the picture's colour.
						Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(size.Width - 1 - black.X, size.Height - 1 - black.Y).ToArgb());
						// One column past the picture's right edge shows the back colour.
						Assert.Equal(form.BackColor.ToArgb(), drawn.GetPixel(size.Width, size.Height - 1).ToArgb());
					}
				}
		}

		[Fact]
		public void AnAnimatedGifStopsPlaysAndStepsItsFrames()
		{
			using (var form = Loaded(new MainForm(File("anim.gif"))))
			{
				var drawee = form.Loader.Get(form.Current);
				// D1 stops the animation; D2 twice and D3 once then step the stopped frames, each
				// checked by its colour at (0,0); the last D1 starts it again.
				foreach (var (key, animation, colour) in new[] { (Keys.D1, false, Color.Empty), (Keys.D2, false, Color.Blue), (Keys.D2, false, Color.Lime), (Keys.D3, false, Color.Blue), (Keys.D1, true, Color.Empty) })
				{
					Press(form, key);
					Assert.Equal(animation, drawee.Animation);
					if (colour.IsEmpty) continue;
					using (var drawn = Drawn(form)) Assert.Equal(colour.ToArgb(), drawn.GetPixel(0, 0).ToArgb());
				}
				double interval = drawee.FrameInterval;
				Press(form, Keys.D5, Keys.D5, Keys.D4);
				// Two steps up and one down leave the interval one above where it began.
				Assert.Equal(interval + 1, drawee.FrameInterval);
			}
		}

		[Fact]
		public void CtrlSSavesTheShownPictureInTheChosenTypeAndCtrlOOpensAFile()
		{
			string saved = Path.Combine(Folder, "saved.bmp"), other = File("other.txt", "MMMM");
			using (var form = Loaded(new MainForm(Picture("a.png", Color.Red))))
			{
				form.SaveFileDialog.FileName = saved;
				// FilterIndex 2 is BMP, so the file is saved as a bitmap whatever its name.
				form.SaveFileDialog.FilterIndex = 2;
				Accept(form, Keys.Control | Keys.S);
				form.OpenFileDialog.FileName = other;
				Accept(form, Keys.Control | Keys.O);
				Assert.Equal(other, form.Current);
				// The newly opened text file must be loaded before its pixels are read.
				Assert.Contains(form.ForeColor.ToArgb(), Shown(Loaded(form)));
			}
			using (var image = Image.FromFile(saved))
			{
				Assert.Equal(ImageFormat.Bmp, image.RawFormat);
				// Pixel (2,1) of the saved copy still has the picture's colour.
				Assert.Equal(Color.Red.ToArgb(), ((Bitmap)image).GetPixel(2, 1).ToArgb());
			}
		}

		[Fact]
		public void CtrlF2ShowsTheLoadingAndTheErrorDrawees()
		{
			foreach (int i in Enumerable.Range(0, 20)) Picture(i + ".png", Color.Red);
			string bad = File("bad.png", "not a picture");
			// No argument, so no file is opened until Open is called.
			using (var form = new MainForm())
			{
				Press(form, Keys.Control | Keys.F2);
				form.Open(bad);
				// Read right after Open, before any waiting, so the loader has not yet finished
				// the file.
				var loading = form.Loader.Get(bad);
				Loaded(form);
				Assert.IsType<AsyncDraweeCursor>(loading);
				Assert.IsType<AsyncDraweeCursor>(form.Loader.Get(bad));
				// Once loaded, the failed file gives a cursor drawee again, but a different object
				// from the one seen while loading.
				Assert.NotSame(loading, form.Loader.Get(bad));
				Press(form, Keys.Control | Keys.F2);
				// With F2 off again, the failed file gives an empty drawee.
				Assert.IsType<AsyncDraweeEmpty>(form.Loader.Get(bad));
			}
		}

		[Fact]
		public void CtrlF3ShowsABrokenPngAsText()
		{
			// Text in a .png file fails as a picture; with F3 on it is read as text and drawn.
			string bad = File("bad.png", "MMMM");
			using (var form = Loaded(new MainForm(bad)))
			{
				Press(form, Keys.Control | Keys.F3);
				var shown = Shown(Loaded(form));
				Assert.Equal(form.BackColor.ToArgb(), shown[0]);
				Assert.Contains(form.ForeColor.ToArgb(), shown);
				Press(form, Keys.Control | Keys.F3);
				// With F3 off again, the file fails as a picture and is dropped.
				Assert.False(Loaded(form).Loader.IsExist(bad));
			}
		}

		[Fact]
		public void F1ShowsOneHelpAgainAfterACloseOrAltQHidesIt()
		{
			using (var form = new MainForm())
			{
				// The window is shown so that it can take focus back from the help window.
				form.Show();
				Press(form, Keys.F1);
				using (var help = form.Help)
				{
					help.Close();
					Assert.False(help.Visible);
					Press(form, Keys.F1);
					Assert.True(help.Visible);
					// OnKeyUp is protected, so it is invoked by reflection on the help window's
					// first control with Alt+Q.
					typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(help.Controls[0], new object[] { new KeyEventArgs(Keys.Alt | Keys.Q) });
					Assert.False(help.Visible);
					// The VisibleChanged handler set in MainForm gives focus back when help hides.
					Assert.True(form.Focused);
					Press(form, Keys.F1);
					// The same help window is shown again, not a new one.
					Assert.Same(help, form.Help);
					Assert.True(help.Visible);
				}
			}
		}

		[Fact]
		public void AltQClosesTheWindowAndDisposesTheLoader()
		{
			// Not in a using block: closing a shown form with Close disposes it.
			var form = Loaded(new MainForm(Picture("a.png", Color.Red)));
			form.Show();
			Press(form, Keys.Alt | Keys.Q);
			Assert.True(form.IsDisposed);
			// Closing the form disposed the loader, which leaves no drawees.
			Assert.Empty(form.Loader.Drawees);
		}
	}
}
