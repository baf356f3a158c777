/*
 * Loads a list of files on a background thread into drawable objects and hands each one to a
 * callback as soon as it is ready. AsyncDraweeLoader.Start replaces any earlier run and seeds a
 * dictionary with one null entry per file. Parameters.Run then fills each entry with an
 * AsyncDraweeImage, built by GDI+, by the WIC decoder reached through DynamicCaller, or by
 * rendering the file as text. Get returns the loaded drawee or a shared placeholder: an empty one,
 * or a cursor drawn as a loading or error picture. AsyncDraweeImage animates through ImageAnimator
 * for GDI+ images and through its own timer for WIC images, locking itself so frame copies and
 * draws do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WhatWatchersWant
{
#pragma warning disable CA1063 // 完全に実装するように IDisposable を実装する
	using Drawees = Dictionary<string, IAsyncDrawee>;

	/// <summary>
	/// Draws nothing and reports a zero size and no frames; the loader hands it out as a
	/// placeholder, and AsyncDraweeCursor overrides only what a cursor needs.
	/// </summary>
	internal class AsyncDraweeEmpty : IAsyncDrawee
	{
		public virtual Rectangle Rectangle => default;
		public virtual bool? Animation => null;
		public virtual int Frame { get => 0; set {} }
		public virtual int NumberFrames => 0;
		public virtual double FrameInterval { get => 0; set { } }
		public virtual double DefaultFrameInterval => 0;
		public virtual void Dispose() {}
		public virtual void Calc() {}
		public virtual void Draw(Graphics g, Rectangle dist) {}
		public virtual void Draw(Graphics g, RectangleF dist, RectangleF src) {}
		public virtual void RotateFlip(RotateFlipType type) {}
		public virtual void Save(string filename, ImageFormat format) {}
		public virtual void Animate() {}
		public virtual void StopAnimate() {}
	}

	/// <summary>
	/// Shows a cursor as a picture, with a rectangle of the cursor's size at the origin.
	/// </summary>
	internal class AsyncDraweeCursor : AsyncDraweeEmpty
	{
		Cursor Cursor;
		Rectangle _Rectangle;

		public override Rectangle Rectangle => _Rectangle;

		public AsyncDraweeCursor(Cursor cursor)
		{
			Cursor = cursor;
			_Rectangle = new(default, Cursor.Size);
		}

		public override void Dispose()
		{
			base.Dispose();
			Cursor.Dispose();
		}

		public override void Draw(Graphics g, Rectangle dist) => Cursor.DrawStretched(g, dist);
		/// <summary>
		/// This overload ignores src and truncates dist to whole pixels; unlike the one above, it
		/// does not stretch the cursor.
		/// </summary>
		public override void Draw(Graphics g, RectangleF dist, RectangleF src) => Cursor.Draw(g, new((int)dist.X, (int)dist.Y, (int)dist.Width, (int)dist.Height));
	}

	/// <summary>
	/// Wraps one decoded picture. _Animation is null when the picture cannot animate, true while it
	/// plays and false when stopped; Animate and StopAnimate do nothing in the null case.
	/// </summary>
	internal class AsyncDraweeImage : IAsyncDrawee
	{
		Action<IAsyncDrawee> Updated;
		Image Image;
		System.Timers.Timer FrameTimer = new();
		FrameDimension FrameDimension;
		/// <summary>
		/// Null means the GDI+ path, where ImageAnimator drives frames; otherwise frames come from
		/// this decoder and are copied into Image.
		/// </summary>
		object WICDecoder;
		Rectangle _Rectangle;
		EventHandler AnimationFrameEvent;
		bool? _Animation;
		int _Frame;
		int _NumberFrames;

		public Rectangle Rectangle => _Rectangle;
		public bool? Animation => _Animation;
		/// <summary>
		/// Out-of-range values wrap: with 5 frames, -1 becomes 4 and 5 becomes 0; with no frames,
		/// any value becomes 0.
		/// </summary>
		public int Frame
		{
			get => _Frame;
			set {
				_Frame = value;
				if (_Frame < 0) _Frame = NumberFrames - 1;
				if (_Frame < 0) _Frame = 0;
				if (_Frame >= NumberFrames) _Frame = 0;
				// Dispose leaves WICDecoder and Image both null, so a late timer tick does nothing here.
				if (WICDecoder == null) Image?.SelectActiveFrame(FrameDimension, _Frame);
				else lock (this)
				{
					if (WICDecoder == null) return;
					// On the WIC path the decoder seeks to the frame and copies its pixels into
					// the same Bitmap that Draw uses; the lock keeps a draw or Dispose from
					// running mid-copy.
					AsyncDraweeLoader.DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", WICDecoder, "GetFrame", new object[] { _Frame });
					AsyncDraweeLoader.DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", WICDecoder, "CopyPixels", new object[] { (Bitmap)Image });
				}
			}
		}
		public int NumberFrames => _NumberFrames;
		/// <summary>
		/// Only intervals from 1 up to but not including int.MaxValue milliseconds are taken;
		/// anything else is ignored and the old interval stays.
		/// </summary>
		public double FrameInterval { get => FrameTimer.Interval; set { if (value >= 1 && value < int.MaxValue) FrameTimer.Interval = value; } }
		/// <summary>
		/// About 30 frames per second (1000 / 30 ms).
		/// </summary>
		public double DefaultFrameInterval => 33.333333333333336;

		/// <summary>
		/// Asks the owner to redraw; raised by ImageAnimator or by the WIC timer.
		/// </summary>
		private void FrameChanged(object sender, EventArgs e) => Updated(this);

		public AsyncDraweeImage(Image image, object wicDecoder, Action<IAsyncDrawee> updated)
		{
			Image = image;
			Updated = updated;
			_Rectangle = new(0, 0, Image.Width, Image.Height);
			_Frame = 0;
			FrameDimension = null;
			WICDecoder = wicDecoder;
			if (wicDecoder == null)
			{
				AnimationFrameEvent = new(FrameChanged);
				// For a still image _Animation stays null, so Animate and StopAnimate skip it.
				ImageAnimator.Animate(Image, AnimationFrameEvent);
				if (ImageAnimator.CanAnimate(Image))
				{
					_Animation = true;
					FrameDimension = new(Image.FrameDimensionsList[0]);
					_NumberFrames = Image.GetFrameCount(FrameDimension);
				}
				else _Animation = null;
			}
			else
			{
				// Each tick advances one frame, wrapping through the Frame setter, and asks for a
				// redraw; the timer starts only when there is more than one frame.
				FrameInterval = DefaultFrameInterval;
				FrameTimer.Elapsed += (sender, e) => // wicDecoder が入るので外に出せない
				{
					if (Animation.GetValueOrDefault() && wicDecoder != null) { Frame += 1; FrameChanged(sender, e); }
				};
				_NumberFrames = (int)AsyncDraweeLoader.DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", wicDecoder, "GetFrameCount", new object[0]);
				if (_NumberFrames > 1)
				{
					_Animation = true;
					FrameTimer.Start();
				}
				else _Animation = null;
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				// Runs under the same lock as Draw and the Frame setter, so no copy or draw
				// touches the image while it is freed.
				FrameTimer.Dispose();
				FrameTimer = null;
				ImageAnimator.StopAnimate(Image, FrameChanged);
				Image.Dispose();
				Image = null;
				if (WICDecoder != null)
				{
					AsyncDraweeLoader.DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", WICDecoder, "Dispose", new object[0]);
					WICDecoder = null;
				}
			}
		}

		public void Calc()
		{
			// On the GDI+ path, UpdateFrames moves the image to the frame ImageAnimator has
			// reached; WIC frames are advanced by the timer instead.
			if (WICDecoder == null) // FrameTimer を Animate で処理しているため
			{
				if (Animation.GetValueOrDefault()) ImageAnimator.UpdateFrames(Image);
			}
		}

		public void Draw(Graphics g, Rectangle dist)
		{
			lock (this)
			{
				// Scales the whole picture into dist.
				g.DrawImage(Image, dist, 0, 0, Rectangle.Width, Rectangle.Height, GraphicsUnit.Pixel);
			}
		}

		public void Draw(Graphics g, RectangleF dist, RectangleF src)
		{
			lock (this)
			{
				g.DrawImage(Image, dist, src, GraphicsUnit.Pixel);
			}
		}

		public void RotateFlip(RotateFlipType type)
		{
			lock (this)
			{
				Image.RotateFlip(type);
				// A 90-degree turn swaps width and height (640x480 becomes 480x640), so the
				// rectangle is rebuilt.
				_Rectangle = new(0, 0, Image.Width, Image.Height);
			}
		}

		public void Save(string filename, ImageFormat format) => Image.Save(filename, format);

		public void Animate() // Framerate 変えると FrameTimer も変わるから有効化のみでいい
		{
			if (WICDecoder == null)
			{
				if (_Animation.HasValue) { ImageAnimator.Animate(Image, AnimationFrameEvent); _Animation = true; }
			}
			else
			{
				if (_Animation.HasValue) { FrameTimer.Start(); _Animation = true; }
			}
		}

		public void StopAnimate()
		{
			if (WICDecoder == null)
			{
				if (_Animation.HasValue) { ImageAnimator.StopAnimate(Image, AnimationFrameEvent); _Animation = false; }
			}
			else
			{
				if (_Animation.HasValue) { FrameTimer.Stop(); _Animation = false; }
			}
		}
	}

	/// <summary>
	/// Runs one loading thread at a time; Start and Dispose lock this object to switch or stop it.
	/// </summary>
	internal class AsyncDraweeLoader : IDisposable
	{
		internal static DynamicCall.DotNet.DynamicCaller DynamicCaller = new();

		/// <summary>
		/// Placeholders shared by every loader.
		/// </summary>
		static IAsyncDrawee EmptyDrawee = new AsyncDraweeEmpty();
		static IAsyncDrawee ErrorDrawee = new AsyncDraweeCursor(Cursors.No);
		static IAsyncDrawee LoadingDrawee = new AsyncDraweeCursor(Cursors.WaitCursor);

		/// <summary>
		/// When true, Get shows a wait cursor for pending files and a no-entry cursor for failed or
		/// unlisted ones; when false, both get the empty drawee.
		/// </summary>
		internal static bool ShowingFixedDrawee = false;
		/// <summary>
		/// When true, a file that fails to load as an image is read as text instead.
		/// </summary>
		internal static bool ReadingForcedly = false;
		internal static readonly List<string> ReadableImageExtList = new();
		internal static readonly List<string> NeedThumbnailExtList = new();
		internal static readonly List<string> ReadableTextExtList = new();
		internal static readonly List<string> ReadableExtList = new();

		static string GetPlaneTextFromFile(string path)
		{
			using (var text = new RichTextBox())
			{
				text.LoadFile(path, RichTextBoxStreamType.PlainText);
				return text.Text;
			}
		}

		Thread LoadThread;
		public Drawees Drawees => ThreadParameters.Drawees;

		public void Start(Action<IAsyncDrawee> updated, IntPtr hwnd, Color background, Font font, Brush foreground, params string[] filenames)
		{
			lock (this)
			{
				// The order matters: flag the old run, wake it and wait for its thread, then
				// dispose its drawees, so nothing is still adding to the dictionary being freed.
				ThreadParameters?.Abort();
				LoadThread?.Interrupt();
				LoadThread?.Join();
				ThreadParameters?.Dispose();
				ThreadParameters = new();
				// Each file gets a null entry, meaning listed but not loaded yet, and a repeated
				// name keeps a single entry; the font and brush are passed on as clones because
				// Run disposes them when it ends.
				foreach (string filename in filenames)
					Drawees[filename] = null;
				(LoadThread = new(ThreadParameters.Run)).Start(new object[] { updated, hwnd, background, font.Clone(), foreground.Clone() });
			}
		}

		/// <summary>
		/// Holds the state of one loading run; Drawees is shared with the UI thread, which reads it
		/// under lock(Drawees).
		/// </summary>
		private class Parameters
		{
			internal Drawees Drawees = new();
			bool IsAborted;

			internal void Run(object _args)
			{
				object[] args = (object[])_args;
				var updated = (Action<IAsyncDrawee>)args[0];
				var hwnd = (IntPtr)args[1];
				var background = (Color)args[2];
				using var font = (Font)args[3];
				using var foreground = (Brush)args[4];
				var filenames = new List<string>();
				// The keys are copied first so the loop can replace and remove entries.
				foreach (string filename in Drawees.Keys) filenames.Add(filename);
				foreach (string filename in filenames)
				{
					// Abort is checked between files; a file already being read is still stored,
					// just not reported.
					if (IsAborted) return;
					string ext = Path.GetExtension(filename).ToLower();
					bool isText = false;
					Image image = null;
					object wicDecoder = null;
					try
					{
						// A text extension makes the file render as text even when it also loads
						// as an image.
						if (ReadableTextExtList.Contains(ext)) isText = true;
						// GDI+ reports unknown formats as OutOfMemoryException, so that exception
						// and NotSupportedException both fall back to WIC: create the decoder,
						// select frame 0, then build a Bitmap.
						try { image = Image.FromFile(Util.ToNTFSPath(filename)); }
						catch (Exception e) when (e is OutOfMemoryException || e is NotSupportedException)
						{ // 対応してない形式は WIC で読み込み
							try
							{
								wicDecoder = DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", "Create", new string[] { filename });
								DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", wicDecoder, "GetFrame", new object[] { 0 });
								image = DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", wicDecoder, "CreateBitmap", new object[0]) as Bitmap;
							}
							catch (Exception r)
							{
								// A decoder that could not read the frame is released, so no drawee takes it.
								if (wicDecoder != null) DynamicCaller.Call(@"3-Ws_wic.dll", "WhatWatchersWant.WIC.WICDecoder", wicDecoder, "Dispose", new object[0]);
								wicDecoder = null;
								// Rethrown as NotSupportedException so the outer catch treats a
								// WIC failure like any other unreadable file.
								throw new NotSupportedException("", r);
							}
						}
					}
					// A file deleted since the listing lands here too; as text it shows that it was not found.
					catch (Exception e) when (e is OutOfMemoryException || e is NotSupportedException || e is FileNotFoundException)
					{
						// 画像として対応してない形式はテキストとして読み込みを試みる
						if (ReadingForcedly) isText = true;
						image = null;
					}
					if (isText)
					{
						string text;
						using (var graphics = Graphics.FromHwnd(hwnd))
						{
							try
							{
								text = GetPlaneTextFromFile(filename);
								var size = graphics.MeasureString(text, font);
								// Empty text measures as zero, and a Bitmap cannot have a zero
								// side, so each side is at least 1 pixel.
								if (size.Width == 0) size.Width = 1;
								if (size.Height == 0) size.Height = 1;
								image = new Bitmap((int)size.Width, (int)size.Height);
							}
							// Mono's RichTextBox wraps the FileNotFoundException in an IOException.
							catch (IOException e) when (e is FileNotFoundException || e.InnerException is FileNotFoundException)
							{
								text = "ファイルが見つかりませんでした。";
								var size = graphics.MeasureString(text, font);
								image = new Bitmap((int)size.Width, (int)size.Height);
							}
							catch (ArgumentException)
							{
								text = "テキストを画像として表示するには大きすぎます。";
								var size = graphics.MeasureString(text, font);
								image = new Bitmap((int)size.Width, (int)size.Height);
							}

						}
						using (var graphics = Graphics.FromImage(image))
						{
							graphics.Clear(background);
							graphics.DrawString(text, font, foreground, 0, 0);
						}
					}
					// On failure the callback gets null and the entry is dropped, so IsExist turns
					// false and Get shows the error or empty drawee.
					if (image == null) { updated(Drawees[filename]); lock (Drawees) Drawees.Remove(filename); }
					else
					{
						if (NeedThumbnailExtList.Contains(ext))
						{
							// The image is redrawn at the same size through GetThumbnailImage and
							// the original is freed; the abort callback never aborts.
							var thumbnail = image.GetThumbnailImage(image.Width, image.Height, () => false, default);
							image.Dispose();
							image = thumbnail;
						}
						// Any WIC decoder passes to the drawee, which disposes it.
						lock (Drawees) Drawees[filename] = new AsyncDraweeImage(image, wicDecoder, updated);
						if (!IsAborted) updated(Drawees[filename]);
					}
				}
			}

			internal void Abort() => IsAborted = true;

			public void Dispose()
			{
				// Pending entries are still null and are skipped.
				foreach (var drawee in Drawees.Values) if (drawee != null) drawee.Dispose();
				Drawees.Clear();
			}
		}

		Parameters ThreadParameters = new();

		// Run changes Drawees on its own thread under the same lock.
		public bool IsExist(string filename) { lock (Drawees) return filename != null && Drawees.ContainsKey(filename); }
		public bool IsLoaded(string filename) { lock (Drawees) return IsExist(filename) && Drawees[filename] != null; }
		public IAsyncDrawee Get(string filename)
		{
			// With ShowingFixedDrawee on, a pending file gives the wait cursor and an unknown file
			// gives the no-entry cursor.
			lock (Drawees) return ShowingFixedDrawee
			? IsExist(filename) ? Drawees[filename] ?? LoadingDrawee : ErrorDrawee
			: IsExist(filename) ? Drawees[filename] ?? EmptyDrawee : EmptyDrawee;
		}

		public void Dispose()
		{
			lock (this)
			{
				// Stops the thread, waits for it to end, then frees every drawee it made.
				LoadThread?.Abort();
				LoadThread?.Join();
				ThreadParameters?.Dispose();
			}
		}
	}
}
