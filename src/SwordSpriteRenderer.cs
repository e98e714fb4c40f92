/*
 * Rasterizes an unindexed triangle mesh into two RGBA side-view images, all within the single call
 * Render with no state shared between calls. It measures the mesh bounds, picks which horizontal
 * axis runs across the image, and estimates a blade centre line and half-width from a middle band
 * of heights. Each triangle is then drawn into a 3x3 supersampled depth buffer with flat lighting
 * and nearest-texel colour. The samples are box-filtered down, and each output pixel gets a
 * soft-outlined back colour and a blade-mask value. Clamp, Put and ToByte turn the float results
 * into bytes.
 */
using System;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// Renders a sword mesh into an orthographic side-view image. Each supersample takes the
    /// Lambert-shaded texel of the front-most triangle (z-buffered), and 3x3 supersamples are
    /// averaged per output pixel. Produces a shaded back image and a separate blade mask.
    /// </summary>
    public static class SwordSpriteRenderer
    {
        /// <summary>
        /// Both byte arrays are width*height*4 long, row-major, four bytes per pixel.
        /// </summary>
        public class Result
        {
            public int width;
            public int height;
            public byte[] back;   // shaded sword image, RGBA
            public byte[] blade;  // blade mask, shaded by luminance, RGBA
            public float bladeStart; // blade extent along the image width, as a fraction of
            public float bladeEnd;   //   the image width
        }

        private const int supersample = 3; // 3x3 supersamples per output pixel
        /// <summary>
        /// Empty border in output pixels, applied on both image axes.
        /// </summary>
        private const float margin = 3f;

        /// <summary>
        /// pos holds xyz triples, and every three consecutive vertices form one triangle. uv holds
        /// two floats per vertex, tex holds texW*texH RGBA bytes, and bladeBase is a model-space y
        /// height. Only the output width is given; the height is derived from the mesh.
        /// </summary>
        public static Result Render(float[] pos, float[] uv, byte[] tex,
                                    int texW, int texH, float bladeBase, int width)
        {
            int n = pos.Length / 3;
            float lo = float.MaxValue, hi = float.MinValue, minX = float.MaxValue, maxX = float.MinValue,
                  minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                float x = pos[i * 3], y = pos[i * 3 + 1], z = pos[i * 3 + 2];
                lo = Math.Min(lo, y); hi = Math.Max(hi, y);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }

            // A tie picks x. The chosen axis maps to image rows and the other horizontal axis
            // becomes depth.
            bool orient = (maxX - minX) >= (maxZ - minZ); // sword extends along the longer horizontal axis
            float planeLo = orient ? minX : minZ, planeHi = orient ? maxX : maxZ;
            float bladeCentre = 0, bladeHalfWidth = 0;
            int bc = 0;
            for (int i = 0; i < n; i++)
            {
                float y = pos[i*3+1];
                // Only vertices between 30% and 80% of the way from bladeBase up to hi are used.
                // For example, bladeBase=1 and hi=3 keep y in [1.6, 2.6].
                if (y < bladeBase + 0.30f * (hi - bladeBase) || y > bladeBase + 0.80f * (hi - bladeBase)) continue;
                bladeCentre += orient ? pos[i*3] : pos[i*3+2];
                bc++;
            }
            // bladeCentre becomes the mean horizontal position of the band vertices, which serves as
            // the blade's centre line.
            if (bc > 0) bladeCentre /= bc;
            for (int i = 0; i < n; i++)
            {
                float y = pos[i*3+1];
                if (y < bladeBase + 0.30f * (hi - bladeBase) || y > bladeBase + 0.80f * (hi - bladeBase)) continue;
                // bladeHalfWidth becomes the largest distance of any band vertex from that centre line,
                // which serves as the half-width.
                bladeHalfWidth = Math.Max(bladeHalfWidth, Math.Abs((orient ? pos[i*3] : pos[i*3+2]) - bladeCentre));
            }
            // With no band vertices, the centre stays 0 and the half-width falls back to the whole
            // plane extent.
            if (bc == 0) bladeHalfWidth = planeHi - planeLo;
            bladeHalfWidth *= 1.15f;
            // Sword height (y) runs along the image x axis and fills the width minus both margins.
            // For example, width 64 and a y range of 2 give s=29, and a plane extent of 0.5 gives
            // outH=ceil(14.5+6)=21.
            float s = (width - margin * 2) / (hi - lo);
            int outH = (int)Math.Ceiling((planeHi - planeLo) * s + margin * 2);

            int W = width * supersample, H = outH * supersample;
            // Converts depth differences to supersample pixels, so the normal is taken in one
            // uniform scale.
            float depthScale = s * supersample;
            float ODx = margin * supersample;
            var depth = new float[W * H];
            var accR = new float[W * H]; var accG = new float[W * H]; var accB = new float[W * H];
            var accCov = new bool[W * H]; var accBlade = new bool[W * H];
            // A larger depth value wins, so every buffer slot starts below any real depth.
            for (int k = 0; k < depth.Length; k++) depth[k] = float.MinValue;

            const float Lx = -0.45f, Ly = 0.6f, Lz = 0.65f;
            // Any one or two trailing vertices that do not complete a triangle are skipped.
            for (int t = 0; t + 2 < n; t += 3)
            {
                var sx = new float[3]; var sy = new float[3]; var st = new float[3];
                // st = position along the depth axis, used for the z-buffer and the normal.
                var elev = new float[3];
                var su = new float[3]; var sv = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    int vIdx = t + k;
                    float px = pos[vIdx*3], py = pos[vIdx*3 + 1], pz = pos[vIdx*3 + 2];
                    float a = orient ? px : pz;
                    float b = orient ? pz : px;
                    // Both image axes are offset by the same margin, scaled to supersample units.
                    sx[k] = ODx + (py - lo) * s * supersample;
                    sy[k] = ODx + (a - planeLo) * s * supersample;
                    st[k] = b;
                    elev[k] = py;
                    su[k] = uv[vIdx*2]; sv[k] = uv[vIdx*2 + 1];
                }

                float e1x = sx[1]-sx[0], e1y = sy[1]-sy[0], e1z = (st[1]-st[0]) * depthScale;
                float e2x = sx[2]-sx[0], e2y = sy[2]-sy[0], e2z = (st[2]-st[0]) * depthScale;
                // Edge cross product, giving the triangle's face normal in screen space.
                float nx = e1y*e2z - e1z*e2y, ny = e1z*e2x - e1x*e2z, nz = e1x*e2y - e1y*e2x;
                float nl = (float)Math.Sqrt(nx*nx + ny*ny + nz*nz);
                if (nl < 1e-9f) continue;
                nx /= nl; ny /= nl; nz /= nl;
                if (nz < 0) { nx = -nx; ny = -ny; nz = -nz; } // face the viewer
                // Brightness ranges from 0.55 up to about 1.15, and values above 1 are clamped
                // when written to bytes.
                float diff = 0.55f + 0.6f * Math.Max(0f, nx*Lx + ny*Ly + nz*Lz);

                // Twice the signed screen area. Edge-on triangles are dropped here.
                float denom = (sx[1]-sx[0])*(sy[2]-sy[0]) - (sy[1]-sy[0])*(sx[2]-sx[0]);
                if (Math.Abs(denom) < 1e-6f) continue;

                // The triangle's bounding box, clamped to the buffer.
                int xs = Math.Max(0, (int)Math.Floor(Math.Min(sx[0], Math.Min(sx[1], sx[2]))));
                int xe = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(sx[0], Math.Max(sx[1], sx[2]))));
                int ys = Math.Max(0, (int)Math.Floor(Math.Min(sy[0], Math.Min(sy[1], sy[2]))));
                int ye = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(sy[0], Math.Max(sy[1], sy[2]))));

                for (int yy = ys; yy <= ye; yy++)
                    for (int xx = xs; xx <= xe; xx++)
                    {
                        // Barycentrics are taken at the sample centre. Dividing by the signed area
                        // keeps the inside test valid for either winding.
                        float cx = xx + 0.5f - sx[0], cy = yy + 0.5f - sy[0];
                        float b2 = (cx*(sy[2]-sy[0]) - cy*(sx[2]-sx[0])) / denom;
                        float b3 = ((sx[1]-sx[0])*cy - (sy[1]-sy[0])*cx) / denom;
                        float b1 = 1f - b2 - b3;
                        if (b1 < 0 || b2 < 0 || b3 < 0) continue;

                        float depthHere = st[0]*b1 + st[1]*b2 + st[2]*b3;
                        int pix = yy * W + xx;
                        // On equal depth, the triangle drawn earlier keeps the sample.
                        if (depthHere <= depth[pix]) continue;
                        depth[pix] = depthHere;

                        float u = su[0]*b1 + su[1]*b2 + su[2]*b3;
                        float v = sv[0]*b1 + sv[1]*b2 + sv[2]*b3;
                        // Nearest texel. u=1 would index texW, so it is clamped to the last
                        // column; v is used without flipping.
                        int tx = Clamp((int)(u * texW), 0, texW - 1);
                        int ty = Clamp((int)(v * texH), 0, texH - 1);
                        int tp = (ty * texW + tx) * 4;

                        accR[pix] = (tex[tp]   / 255f) * diff;
                        accG[pix] = (tex[tp+1] / 255f) * diff;
                        accB[pix] = (tex[tp+2] / 255f) * diff;
                        accCov[pix] = true;

                        // blade mask: above the blade base and within the blade's half-width of its centre line
                        float platOut = (yy + 0.5f - ODx) / (s * supersample) + planeLo - bladeCentre;
                        // The sample counts as blade when its interpolated height is at or above
                        // bladeBase and it lies within the padded half-width.
                        accBlade[pix] = (elev[0]*b1 + elev[1]*b2 + elev[2]*b3 >= bladeBase && Math.Abs(platOut) <= bladeHalfWidth);
                    }
            }

            var oCov  = new float[width * outH];
            var oBlk  = new float[width * outH];
            var oR = new float[width * outH]; var oG = new float[width * outH]; var oB = new float[width * outH];
            // Holds the sample count per pixel (9), used to turn counts into fractions.
            float sampleCount = supersample * supersample;

            for (int by = 0; by < outH; by++)
                for (int bx = 0; bx < width; bx++)
                {
                    float cs = 0, bl = 0, rr = 0, gg = 0, bb = 0;
                    for (int dy = 0; dy < supersample; dy++)
                        for (int dx = 0; dx < supersample; dx++)
                        {
                            int sp = (by * supersample + dy) * W + bx * supersample + dx;
                            if (!accCov[sp]) continue;
                            cs++; rr += accR[sp]; gg += accG[sp]; bb += accB[sp];
                            if (accBlade[sp]) bl++;
                        }
                    int op = by * width + bx;
                    // Coverage is the covered fraction of nine samples. Colour is averaged over
                    // covered samples only, so edge pixels keep full brightness.
                    oCov[op] = cs / sampleCount;
                    oBlk[op] = bl / sampleCount;
                    if (cs > 0) { oR[op] = rr / cs; oG[op] = gg / cs; oB[op] = bb / cs; }
                }

            var r = new Result { width = width, height = outH, back = new byte[width * outH * 4], blade = new byte[width * outH * 4] };
            for (int by = 0; by < outH; by++)
                for (int bx = 0; bx < width; bx++)
                {
                    int i = by*width+bx;
                    // Dilated coverage, used for a soft outline around the silhouette
                    float covDil = 0;
                    for (int oy = -2; oy <= 2; oy++)
                        for (int ox = -2; ox <= 2; ox++)
                        {
                            // Keeps offsets within radius sqrt(5), a 21-pixel disk, taking the
                            // maximum coverage found in it.
                            if (ox*ox + oy*oy > 5) continue;
                            int nx = bx + ox, ny = by + oy;
                            if (nx < 0 || ny < 0 || nx >= width || ny >= outH) continue;
                            covDil = Math.Max(covDil, oCov[ny*width+nx]);
                        }

                    // Dim the back image where the blade mask covers the pixel.
                    float src = oCov[i];
                    // Blade share of the covered samples; k falls from 1 to 0.25 as that share
                    // rises.
                    float ratio = src > 0 ? oBlk[i] / src : 0;
                    float k = 1f - 0.75f * ratio;
                    float r2 = oR[i] * k, g2 = oG[i] * k, b2 = oB[i] * k;

                    // Outside the silhouette, alpha comes from 90% of the dilated coverage and
                    // colour tends to the fixed pale tint. For example, src=0 and covDil=1 give
                    // alpha 0.9 with pure tint, while src=1 gives bk=1 and the shaded colour.
                    float bcov = Math.Max(src, covDil * 0.9f);
                    float bk = bcov > 0 ? src / bcov : 0;
                    Put(r.back, i, 0.85f + (r2-0.85f)*bk, 0.93f + (g2-0.93f)*bk, 0.85f + (b2-0.85f)*bk, bcov);

                    float lum = 0.30f * oR[i] + 0.59f * oG[i] + 0.11f * oB[i];
                    // Greyscale brightness mapped into 0.55..1, with alpha set to the blade
                    // fraction.
                    float cb = Math.Min(1f, 0.55f + 0.6f * lum);
                    Put(r.blade, i, cb, cb, cb, oBlk[i]);
                }

            // Positions along the image x axis, where height is drawn. bladeEnd is always
            // (width-margin)/width, for example 61/64.
            r.bladeStart = (margin + (bladeBase - lo) * s) / width;
            r.bladeEnd   = (margin + (hi     - lo) * s) / width;
            return r;
        }

        /// <summary>
        /// Inclusive bounds.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        private static void Put(byte[] px, int o, float r, float g, float b, float a)
        {
            // Pixel index o maps to byte offset o*4.
            px[o*4] = ToByte(r); px[o*4+1] = ToByte(g); px[o*4+2] = ToByte(b); px[o*4+3] = ToByte(a);
        }
        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest of 0..255.
        /// </summary>
        private static byte ToByte(float v) => (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
    }
}
