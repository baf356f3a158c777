// Stand-in for 3-Ws_wic.dll, which wraps the Windows Imaging Component that these machines lack: the
// members that the loader calls, handing the decoding on to SkiaSharp. Create fails on a file that
// SkiaSharp cannot read; a frame is decoded into 32-bit BGRA and copied into a Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace WhatWatchersWant.WIC
{
	public class WICDecoder : IDisposable
	{
		SKCodec Codec;
		SKBitmap Frame;

		WICDecoder(SKCodec codec)
		{
			Codec = codec;
			Frame = new(new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
		}

		public static WICDecoder Create(string filename) => new(SKCodec.Create(filename) ?? throw new NotSupportedException(filename));

		public int GetFrameCount() => Codec.FrameCount;

		public void GetFrame(int index)
		{
			var result = Codec.GetPixels(Frame.Info, Frame.GetPixels(), new SKCodecOptions(index));
			if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) throw new NotSupportedException(result.ToString());
		}

		public Bitmap CreateBitmap()
		{
			var bitmap = new Bitmap(Frame.Width, Frame.Height, PixelFormat.Format32bppArgb);
			CopyPixels(bitmap);
			return bitmap;
		}

		public void CopyPixels(Bitmap bitmap)
		{
			var data = bitmap.LockBits(new(0, 0, Frame.Width, Frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			var bytes = Frame.Bytes;
			for (int y = 0; y < Frame.Height; y++)
				Marshal.Copy(bytes, y * Frame.RowBytes, data.Scan0 + y * data.Stride, Frame.Width * Frame.BytesPerPixel);
			bitmap.UnlockBits(data);
		}

		public void Dispose()
		{
			Codec.Dispose();
			Frame.Dispose();
		}
	}
}
