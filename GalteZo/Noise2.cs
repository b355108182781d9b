/*
 * Generates smooth one- and two-dimensional pseudo-random noise from a shuffled lattice of random
 * values. The constructor fills a permutation p and a value table h, then repeats their first B +
 * 2 entries after index B, so doubled lookups such as p[i + by0] stay in range without a second
 * modulo. setup splits a coordinate into four consecutive lattice indices and the offsets from two
 * of them. Each Get estimates slopes from the differences between neighbouring values and blends
 * the results with s_curve.
 */
using System;
using Microsoft.Xna.Framework;

namespace GalteZo
{
    class Noise2
    {
        // Size: # of points (must be power-of-2)

        const int N = 4096;
        const int NP = 12; /* 2^NP = N */
        const int NM = 4095;

        /// <summary>
        /// Lattice size. The constructor replaces the default with its size argument, which must be
        /// positive because every index is taken modulo B.
        /// </summary>
        int B = 1000;

        // The permutation array
        int[] p;

        // Gradient vectors
        float[] h;

        bool initialized = false;

        Random autoRand = new Random();

		/// <summary>
		/// Smoothstep 3t² − 2t³: it gives 0 at 0 and 1 at 1, with zero slope at both ends;
		/// s_curve(0.5) is 0.5.
		/// </summary>
		float s_curve(float t)
		{
			return t * t * (3.0f - 2.0f * t);
		}

		float lerp(float t, float a, float b)
		{
			return a + t * (b - a);
		}

		void setup(float t, out int b9, out int b0, out int b1, out int b2, out float r0, out float r1)
		{

			// Adding N keeps t at 1 or more for arguments of -4095 and above, so the int cast
			// truncates downward. Example with B 1000 and an argument of 2.25: t becomes 4098.25,
			// giving b9 97, b0 98, b1 99, b2 100, r0 0.25 and r1 -0.75.
			t += N;
			b9 = ( (int)t - 1 ) % B;
			b0 = ( b9 + 1 ) % B;
			b1 = ( b0 + 1 ) %  B;
			b2 = ( b0 + 2 ) %  B;
			r0 = t - (int)t;
			r1 = r0 - 1.0f ;
		}

		internal float Get(float arg)
		{

			float value0, value1, sx;
			int bx9, bx0, bx1, bx2 ;
			float rx0, rx1;


			setup(arg, out bx9, out bx0, out bx1, out bx2, out rx0, out rx1 );
			sx = s_curve(rx0);
			
			// Each end value is the lattice value plus its offset times a central-difference
			// slope, half the difference of its two neighbours; value1 uses the negative offset
			// rx1, measured from the next lattice point.
			value0 = h[ p[ bx0 ] ] + rx0 * ( h[ p [ bx1 ] ] - h[ p[ bx9 ] ] ) / 2;
			value1 = h[ p[ bx1 ] ] + rx1 * ( h[ p [ bx2 ] ] - h[ p[ bx0 ] ] ) / 2;

			return lerp( sx, value0, value1 );
		}

		/// <summary>
		/// '@' is dot product
		/// </summary>
		float at2(ref Vector2 g, float rx, float ry)
		{
			return rx * g.X + ry * g.Y;
		}

		internal float Get(Vector2 vec)
		{
			int bx9, bx0, bx1, bx2, by9, by0, by1, by2 ;
			float rx0, rx1, ry0, ry1, sx, sy, a, b, u, v ;
			int i, j, k, l ;

			setup(vec.X, out bx9, out bx0, out bx1, out bx2, out rx0, out rx1);
			setup(vec.Y, out by9, out by0, out by1, out by2, out ry0, out ry1);

			i = p[ bx9 ] ;
			j = p[ bx0 ] ;
			k = p[ bx1 ] ;
			l = p[ bx2 ] ;

			// i to l and every by index are at most B - 1, so i + by stays at most 2B - 2, inside
			// the doubled p.
			int b90 = p[ i + by0 ] ;
			int b00 = p[ j + by0 ] ;
			int b10 = p[ k + by0 ] ;
			int b20 = p[ l + by0 ] ;
			int b91 = p[ i + by1 ] ;
			int b01 = p[ j + by1 ] ;
			int b11 = p[ k + by1 ] ;
			int b21 = p[ l + by1 ] ;
			int b09 = p[ j + by9 ] ;
			int b02 = p[ j + by2 ] ;
			int b19 = p[ k + by9 ] ;
			int b12 = p[ k + by2 ] ;

			sx = s_curve( rx0 );
			sy = s_curve( ry0 );

			Vector2 q = new Vector2();

			// Row y0 produces u and row y1 produces v. Each row blends two corners along x, and
			// each corner's gradient q comes from neighbour differences in x and y; sy then blends
			// the two rows.
			q.X = ( h[ b10 ] - h[ b90 ] ) / 2; q.Y = ( h[ b01 ] - h[ b09 ] ) / 2 ;
			a = h[ b00 ] + at2( ref q, rx0, ry0 ) ;

			q.X = ( h[ b20 ] - h[ b00 ] ) / 2; q.Y = ( h[ b11 ] - h[ b19 ] ) / 2;
			b = h[ b10 ] + at2( ref q, rx1, ry0 ) ;

			u= lerp( sx, a, b );

			q.X = ( h[ b11 ] - h[ b91 ] ) / 2.0f; q.Y = ( h[ b02 ] - h[ b00 ] ) / 2 ;
			a = h[ b01 ] + at2( ref q, rx0, ry1 ) ;

			q.X = ( h[ b21 ] - h[ b01 ] ) / 2.0f; q.Y = ( h[ b12 ] - h[ b10 ] ) /2 ;
			b = h[ b11 ] + at2( ref q, rx1, ry1 ) ;
			
			v = lerp( sx, a, b );

			return lerp( sy, u, v );
		}
		/// <summary>
		/// '@' is dot product
		/// </summary>
		float at3(ref Vector3 g, float rx, float ry, float rz )
		{
			return rx * g.X + ry * g.Y + rz * g.Z;
		}

		private float RandB()
		{
			// Next() % (2B) lies in 0..2B-1, so the result falls in [-1, (B-1)/B); with B 1000
			// that is -1.0 up to 0.999.
			return (float)((((autoRand.Next() % (B + B))) - B)) / B;
		}

		/// <summary>
		/// Make new Noise based on random permutation.
		/// </summary>
		/// <param name="size">The size.</param>
		internal Noise2(int size)
		{
			B = size;
			p = new int[B + B + 2];
			h = new float[B + B + 2];

			int i;
			for (i = 0; i < B; i++)
			{
				p[i] = i;
				h[i] = RandB();
			}

			// i enters the loop at B, so swaps run for i from B-1 down to 1, each with an index x
			// drawn from the whole range 0..B-1.
			while (--i > 0)
			{
				int x;
				int t = p[i];
				p[i] = p[x = autoRand.Next() % B];
				p[x] = t;
			}

			// Copies entries 0..B+1 into B..2B+1, which fills all 2B+2 slots of both arrays.
			for (i = 0; i < B + 2; i++)
			{
				p[B + i] = p[i];
				h[B + i] = h[i];
			}

			initialized = true;
		}

    }
}
