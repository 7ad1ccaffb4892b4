/*
 * Draws a straight-alpha BGRA cursor into an NV12 frame in place by converting each cursor pixel
 * to limited-range YCbCr and blending it over the existing samples. The blend method checks the
 * buffer sizes, scales and clips the cursor rectangle to the frame, and samples the cursor by
 * nearest neighbour. It writes luma for every covered pixel but chroma only at even rows and
 * columns.
 */
using System;

namespace ValroVio.Protocol;

// Blends a BGRA cursor image onto an NV12 frame in place. Pure byte math.
public static class Nv12CursorCompositor
{
    // Limited-range BT.709 RGB -> YUV, taking the channels in BGRA byte order.
    private static void Bgr709ToYuv(int b, int g, int r, out int y, out int u, out int v)
    {
        // Coefficients are scaled by 256, with +128 rounding before the shift. White (255,255,255)
        // gives Y 235, U 127, V 128; black gives 16, 128, 128.
        y = ((47 * r + 157 * g + 16 * b + 128) >> 8) + 16;
        u = ((-26 * r - 87 * g + 112 * b + 128) >> 8) + 128;
        v = ((112 * r - 102 * g - 10 * b + 128) >> 8) + 128;
    }

    // nv12: encoder-owned buffer (Y plane followed by interleaved CbCr).
    // cursorBgra: straight (non-premultiplied) BGRA, cursorWidth*cursorHeight*4 bytes.
    // scaleX/scaleY: target/source ratio, defaulting to 1.0 (frame already at encode size).
    // Nearest-neighbor cursor sampling plus an alpha-weighted fade against the
    // already-encoded NV12 pixels yields an over-operator blend in YCbCr.
    public static void BlendBgraCursorOntoNv12(
        byte[] nv12,
        int frameWidth,
        int frameHeight,
        ReadOnlySpan<byte> cursorBgra,
        int cursorWidth,
        int cursorHeight,
        int dstX,
        int dstY,
        double scaleX = 1.0,
        double scaleY = 1.0)
    {
        if (nv12 is null || frameWidth < 2 || frameHeight < 2)
            return;

        if (cursorWidth <= 0 || cursorHeight <= 0 || cursorBgra.Length < cursorWidth * cursorHeight * 4)
            return;

        // NV12 holds width*height luma bytes plus half as many chroma bytes, so a 4x2 frame needs
        // 12.
        if (nv12.Length < (frameWidth * frameHeight * 3) / 2)
            return;

        // Scales below 0.1 are raised to 0.1 and each side is at least 1 pixel. A 32-wide cursor
        // at scale 0.5 covers 16 pixels, and invScaleX of 2 maps target column 5 to source column
        // 10.
        int dstW = Math.Max(1, (int)Math.Round(cursorWidth * Math.Max(0.1, scaleX)));
        int dstH = Math.Max(1, (int)Math.Round(cursorHeight * Math.Max(0.1, scaleY)));

        // x0..x1 and y0..y1 are the cursor rectangle clipped to the frame; a cursor placed wholly
        // off-frame draws nothing.
        int x0 = Math.Max(0, dstX);
        int y0 = Math.Max(0, dstY);
        int x1 = Math.Min(frameWidth, dstX + dstW);
        int y1 = Math.Min(frameHeight, dstY + dstH);
        if (x0 >= x1 || y0 >= y1)
            return;

        int ySize = frameWidth * frameHeight;
        double invScaleX = (double)cursorWidth / dstW;
        double invScaleY = (double)cursorHeight / dstH;

        for (int py = y0; py < y1; py++)
        {
            int srcRow = Math.Clamp((int)((py - dstY) * invScaleY), 0, cursorHeight - 1);
            int cursorRowOffset = srcRow * cursorWidth * 4;
            int lumaRow = py * frameWidth;
            // Each chroma row serves two luma rows and holds frameWidth bytes of interleaved Cb,Cr
            // pairs, so an even px indexes Cb and px+1 indexes Cr.
            int chromaRow = ySize + (py >> 1) * frameWidth;
            bool evenRow = (py & 1) == 0;

            for (int px = x0; px < x1; px++)
            {
                int srcCol = Math.Clamp((int)((px - dstX) * invScaleX), 0, cursorWidth - 1);
                int pixelOffset = cursorRowOffset + srcCol * 4;

                int alpha = cursorBgra[pixelOffset + 3];
                if (alpha == 0)
                    continue;

                int cursorBlue = cursorBgra[pixelOffset + 0];
                int cursorGreen = cursorBgra[pixelOffset + 1];
                int cursorRed = cursorBgra[pixelOffset + 2];
                Bgr709ToYuv(cursorBlue, cursorGreen, cursorRed, out int cursorY, out int cursorU, out int cursorV);

                int lumaIdx = lumaRow + px;
                if (alpha == 255)
                {
                    // Opaque pixels replace the luma outright, clamped to the limited range
                    // 16..235.
                    nv12[lumaIdx] = (byte)Math.Clamp(cursorY, 16, 235);
                }
                else
                {
                    int invAlpha = 255 - alpha;
                    // Rounded over-blend: background 100, cursor 235 and alpha 128 give (100*127 +
                    // 235*128 + 127)/255 = 168.
                    int blended = (nv12[lumaIdx] * invAlpha + cursorY * alpha + 127) / 255;
                    nv12[lumaIdx] = (byte)Math.Clamp(blended, 16, 235);
                }

                // One chroma pair per 2x2 luma block, anchored on its top-left corner.
                if (evenRow && (px & 1) == 0)
                {
                    // The pair takes the colour of this one top-left cursor pixel; if that pixel
                    // is transparent the pair keeps its value even when other pixels of the block
                    // are drawn.
                    int chromaIdx = chromaRow + px;
                    if (alpha == 255)
                    {
                        nv12[chromaIdx] = (byte)Math.Clamp(cursorU, 16, 240);
                        nv12[chromaIdx + 1] = (byte)Math.Clamp(cursorV, 16, 240);
                    }
                    else
                    {
                        int invAlpha = 255 - alpha;
                        int blendedU = (nv12[chromaIdx] * invAlpha + cursorU * alpha + 127) / 255;
                        int blendedV = (nv12[chromaIdx + 1] * invAlpha + cursorV * alpha + 127) / 255;
                        nv12[chromaIdx] = (byte)Math.Clamp(blendedU, 16, 240);
                        nv12[chromaIdx + 1] = (byte)Math.Clamp(blendedV, 16, 240);
                    }
                }
            }
        }
    }
}
