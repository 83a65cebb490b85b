/*
 * Converts System.Drawing images to and from byte arrays, flattens GIF, PNG and TIFF images onto
 * white as JPEG, and checks whether bytes decode as an image. All conversions go through
 * MemoryStream and GDI+ decoding. Several methods dispose the caller's image or keep a stream open
 * for the image they return, so ownership matters. Most failures come back as null or false rather
 * than as exceptions.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace Draderel.Utils {
    public static class ImageUtils {
        /// <summary>
        /// The ImageToByteArray
        /// </summary>
        /// <param name="imageIn">The imageIn<see cref="System.Drawing.Image"/></param>
        /// <returns>The <see cref="byte[]"/></returns>
        public static byte[] ImageToByteArray(System.Drawing.Image imageIn) {
            // A null image gives null. Any failure while saving also gives null, because the catch
            // is empty.
            if (imageIn == null) {
                return null;
            }
            byte[] result = null;
            try {
                // !!! gefährlich kann speicherzugriffprobleme geben !!!
                using (MemoryStream ms = new MemoryStream()) {
                    var img = imageIn;
                    // Saving with RawFormat keeps the original encoding, so a PNG stays PNG.
                    img.Save(ms, img.RawFormat);
                    result = ms.ToArray();
                    // The passed image is disposed after saving, so the caller must not use it
                    // again; if Save throws, the image is left undisposed.
                    img.Dispose();
                    img = null;
                    ms.Dispose();
                }
            } catch {
            }
            return result;
        }

        /// <summary>
        /// The ByteArrayToImage
        /// </summary>
        /// <param name="byteArrayIn">The byteArrayIn<see cref="byte[]"/></param>
        /// <returns>The <see cref="System.Drawing.Image"/></returns>
        public static System.Drawing.Image ByteArrayToImage(byte[] byteArrayIn) {
            System.Drawing.Image returnImage = null;
            // The stream is not disposed, because GDI+ reads from the source stream for as long as
            // the returned image lives. Null bytes make the constructor throw.
            MemoryStream ms = new MemoryStream(byteArrayIn);
            returnImage = System.Drawing.Image.FromStream(ms);
            return returnImage;
        }

        /// <summary>
        /// The RemoveTransparency
        /// </summary>
        /// <param name="image">The image<see cref="System.Drawing.Image"/></param>
        /// <returns>The <see cref="System.Drawing.Image"/></returns>
        public static System.Drawing.Image RemoveTransparency(System.Drawing.Image image) {
            // Only GIF, PNG and TIFF are converted; any other format gives null, so callers must
            // keep the original in that case.
            if (ImageFormat.Gif.Equals(image.RawFormat) ||
                ImageFormat.Png.Equals(image.RawFormat) ||
                ImageFormat.Tiff.Equals(image.RawFormat)) {
                MemoryStream ms = new MemoryStream();
                using (Bitmap bmp = new Bitmap(image.Width, image.Height)) {
                    // Copying the resolution makes DrawImageUnscaled, which sizes by physical
                    // dimensions, cover the same pixels.
                    bmp.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                    using (Graphics graphics = Graphics.FromImage(bmp)) {
                        // Transparent areas become white because the canvas is cleared first and
                        // JPEG has no alpha channel.
                        graphics.Clear(Color.White);
                        graphics.DrawImageUnscaled(image, 0, 0);
                    }
                    bmp.Save(ms, ImageFormat.Jpeg);
                }
                // Rewound for reading and left open for the lifetime of the returned JPEG image.
                ms.Position = 0;
                return System.Drawing.Image.FromStream(ms);
            }

            return null;
        }

        /// <summary>
        /// The IsValidImage
        /// </summary>
        /// <param name="bytes">The bytes<see cref="byte[]"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public static bool IsValidImage(byte[] bytes) {
            // Decodes the bytes fully and throws the image away. Null bytes fail with
            // ArgumentNullException, an ArgumentException, and undecodable bytes fail too, so both
            // give false.
            try {
                using (MemoryStream ms = new MemoryStream(bytes))
                    Image.FromStream(ms);
            } catch (ArgumentException) {
                return false;
            } catch (Exception) {
                return false;
            }

            return true;
        }
    }
}
