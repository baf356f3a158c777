/*
 * Declares an item that can be drawn, rotated, saved and, when it has frames, played or stepped
 * frame by frame; callers treat a null Animation as nothing to step.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WhatWatchersWant
{
	internal interface IAsyncDrawee : IDisposable
	{
		Rectangle Rectangle { get; }
		bool? Animation { get; }
		int Frame { get; set; }
		int NumberFrames { get; }
		double FrameInterval { get; set; }
		double DefaultFrameInterval { get; }
		void Calc();
		void Draw(Graphics g, Rectangle dist);
		void Draw(Graphics g, RectangleF dist, RectangleF src);
		void RotateFlip(RotateFlipType type);
		void Save(string filename, ImageFormat format);
		void Animate();
		void StopAnimate();
	}
}
