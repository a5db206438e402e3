namespace JalteTia.Rendering.Gpu;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SkiaSharp;

/// <summary>
/// แบน Bezier ของ <see cref="SKPath"/> ออกเป็นเส้นตรง —
/// GPU ร่างโค้งตรง ๆ ไม่ได้ จึงแบ่งโค้งเป็นช่วงสั้นพอให้ระยะคลาดไม่เกินที่กำหนด
/// </summary>
public static class PathFlattener
{
	public const int MaxPiecesPerCurve = 512;

	/// <summary>
	/// รับจุดของหนึ่งคอนทัวร์ที่แบนแล้ว — <paramref name="closed"/> บอกว่าคอนทัวร์นี้ปิด
	/// </summary>
	/// <param name="points">
	/// ห้ามเก็บไว้เกินการเรียกหนึ่งครั้ง
	/// (<see cref="Flatten"/> ใช้บัฟเฟอร์ร่วมแล้วล้างทิ้งต่อคอนทัวร์)
	/// </param>
	public delegate void ContourSink(ReadOnlySpan<SKPoint> points, bool closed);

	/// <summary>
	/// มีโค้ง (Quad, Conic หรือ Cubic) อยู่ใน <paramref name="path"/> ไหม
	/// </summary>
	public static bool HasCurves(SKPath path)
	{
		using var it = path.CreateRawIterator();
		var points = new SKPoint[4];
		SKPathVerb verb;
		while ((verb = it.Next(points)) != SKPathVerb.Done)
		{
			if (verb is SKPathVerb.Quad or SKPathVerb.Conic or SKPathVerb.Cubic)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// ส่งจุดของ <paramref name="path"/> ทีละคอนทัวร์ โดยแบนโค้งเป็นเส้นตรง —
	/// <paramref name="tolerance"/> คือระยะคลาดสูงสุดที่ยอมให้จากโค้ง
	/// </summary>
	public static void Flatten(SKPath path, float tolerance, ContourSink sink)
	{
		// Clamping to a tiny positive floor keeps error / tolerance finite when the caller passes
		// zero or a negative value; such curves then get MaxPiecesPerCurve pieces.
		tolerance = Math.Max(tolerance, 1e-9f);
		// span ที่ส่งให้ sink ชี้เข้าไปในลิสต์นี้ จึงใช้ได้เฉพาะระหว่างการเรียก sink
		var contour = new List<SKPoint>(64);
		var closed = false;

		// Contours with fewer than two points are dropped, and the buffer and closed flag are
		// reset either way so the next contour starts empty.
		void Emit()
		{
			if (contour.Count >= 2)
			{
				sink(CollectionsMarshal.AsSpan(contour), closed);
			}

			contour.Clear();
			closed = false;
		}

		using var it = path.CreateRawIterator();
		var p = new SKPoint[4];
		SKPathVerb verb;
		while ((verb = it.Next(p)) != SKPathVerb.Done)
		{
			switch (verb)
			{
				case SKPathVerb.Move:
					Emit();
					contour.Add(p[0]);
					break;
				case SKPathVerb.Line:
					// A segment with no preceding Move still begins at its own start point, so the
					// first drawn segment is never lost.
					if (contour.Count == 0)
					{
						contour.Add(p[0]);
					}

					contour.Add(p[1]);
					break;
				case SKPathVerb.Quad:
					if (contour.Count == 0)
					{
						contour.Add(p[0]);
					}

					EvalQuad(contour, p[0], p[1], p[2], 1f, tolerance);
					break;
				case SKPathVerb.Conic:
					if (contour.Count == 0)
					{
						contour.Add(p[0]);
					}

					EvalQuad(contour, p[0], p[1], p[2], it.ConicWeight(), tolerance);
					break;
				case SKPathVerb.Cubic:
					if (contour.Count == 0)
					{
						contour.Add(p[0]);
					}

					EvalCubic(contour, p[0], p[1], p[2], p[3], tolerance);
					break;
				case SKPathVerb.Close:
				{
					if (contour.Count >= 2)
					{
						// The first point is repeated only when the path does not already end
						// there, so a closed ring never has a duplicate zero-length segment.
						if (contour[^1] != contour[0])
						{
							contour.Add(contour[0]);
						}

						closed = true;
						var start = contour[0];
						Emit();
						// Later segments continue from the closed contour's start, because the
						// iterator's next verb without a Move begins at that point.
						contour.Add(start);
					}

					break;
				}
			}
		}

		Emit();
	}

	private static SKPoint Evaluate(SKPoint p0, SKPoint p1, SKPoint p2, float w, float t)
	{
		// Rational quadratic weights; dividing by their sum makes w = 1 the plain quad, since the
		// weights then add up to 1.
		var a = (1f - t) * (1f - t);
		var b = 2f * t * (1f - t) * w;
		var c = t * t;
		var sum = a + b + c;
		return new SKPoint((a * p0.X + b * p1.X + c * p2.X) / sum, (a * p0.Y + b * p1.Y + c * p2.Y) / sum);
	}

	// น้ำหนัก 1 คือพาราโบลาธรรมดา (Quad) จึงใช้ตัวแบนเดียวกับ Conic ได้
	private static void EvalQuad(
		List<SKPoint> contour, SKPoint p0, SKPoint p1, SKPoint p2, float w, float tolerance)
	{
		var mid = Evaluate(p0, p1, p2, w, 0.5f);
		var chord = new SKPoint((p0.X + p2.X) / 2f, (p0.Y + p2.Y) / 2f);
		// The midpoint's distance from the chord stands in for the curve's maximum deviation from
		// a straight line.
		var pieces = PieceCount(SKPoint.Distance(mid, chord), tolerance);
		for (var i = 1; i < pieces; i++)
		{
			contour.Add(Evaluate(p0, p1, p2, w, i / (float)pieces));
		}

		contour.Add(p2);
	}

	private static void EvalCubic(
		List<SKPoint> contour, SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, float tolerance)
	{
		var d1 = new SKPoint(p0.X - 2f * p1.X + p2.X, p0.Y - 2f * p1.Y + p2.Y).Length;
		var d2 = new SKPoint(p1.X - 2f * p2.X + p3.X, p1.Y - 2f * p2.Y + p3.Y).Length;
		// The bound is 3/4 of the larger second difference; for example, with a deviation of 16
		// and a tolerance of 1 this gives sqrt(16) = 4 pieces.
		var pieces = PieceCount((3f / 4f) * Math.Max(d1, d2), tolerance);
		for (var i = 1; i < pieces; i++)
		{
			var t = i / (float)pieces;
			var u = 1f - t;
			contour.Add(new SKPoint(
				u * u * u * p0.X + 3f * u * u * t * p1.X + 3f * u * t * t * p2.X + t * t * t * p3.X,
				u * u * u * p0.Y + 3f * u * u * t * p1.Y + 3f * u * t * t * p2.Y + t * t * t * p3.Y));
		}

		contour.Add(p3);
	}

	/// <summary>จำนวนช่วงที่ทำให้ระยะคลาดไม่เกิน tolerance (สูงสุด <see cref="MaxPiecesPerCurve"/>).</summary>
	private static int PieceCount(float error, float tolerance)
	{
		// Written as a negation so that a NaN error also yields a single piece.
		if (!(error > tolerance))
		{
			return 1;
		}

		// Error shrinks with the square of the piece count, hence the square root; an infinite
		// result maps to the cap.
		var pieces = MathF.Ceiling(MathF.Sqrt(error / tolerance));
		return float.IsFinite(pieces) ? (int)Math.Clamp(pieces, 1f, MaxPiecesPerCurve) : MaxPiecesPerCurve;
	}
}
