/*
 * Photo helpers for scaling to a size limit, stamping a trial watermark, and encoding to JPEG, PNG
 * or BMP, plus the export loop shared by the LDAP and Office 365 exporters. ExportPhotos parses
 * the file type, reads the JPEG quality from AppSettings and runs the listing function it is
 * given. It then fetches each object's photo only when that object is reached, re-encodes it and
 * writes it to the folder, updating the counts, a log entry and the worker's progress as it goes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ADPhotos.Common.Configuration;
using ADPhotos.Common.Logging;

namespace ADPhotos.Common.Imaging
{
    public enum PhotoFormat { Jpg, Png, Bmp }

    public static class ImageExtensions
    {
        /// <summary>
        /// A new bitmap whose longest side is at most maxSize; a smaller image keeps its size.
        /// </summary>
        public static void ResizeImage(this Image image, int maxSize, bool keepAspectRatio, ref Image resized)
        {
            // The ratio is capped at 1, so small images are never enlarged. A 300×200 image with
            // maxSize 96 gives a ratio of 0.32 and a 96×64 result.
            double ratio = Math.Min(1, (double)maxSize / Math.Max(image.Width, image.Height));
            // Without keepAspectRatio each side is clipped to maxSize on its own, so 300×200
            // becomes 96×96 and the picture is stretched to fill it.
            int width = keepAspectRatio ? (int)Math.Round(image.Width * ratio) : Math.Min(image.Width, maxSize);
            int height = keepAspectRatio ? (int)Math.Round(image.Height * ratio) : Math.Min(image.Height, maxSize);
            // The new bitmap belongs to the caller, who disposes it; the source image is left
            // unchanged.
            resized = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, width, height);
            }
        }

        /// <summary>
        /// Draws on the image in place and returns the same instance. The font height is a quarter
        /// of the width, e.g. 24 px on a 96 px image, and the white brush has alpha 160, so the
        /// text is partly transparent. Graphics.FromImage throws for indexed pixel formats.
        /// </summary>
        public static Image SetTrialWatermark(this Image image)
        {
            using (Graphics g = Graphics.FromImage(image))
            using (var font = new Font(FontFamily.GenericSansSerif, image.Width / 4f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Color.FromArgb(160, Color.White)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("TRIAL", font, brush, new RectangleF(0, 0, image.Width, image.Height), format);
            }
            return image;
        }

        public static byte[] GetImageBytes(this Image image, PhotoFormat format, int quality)
        {
            using (var stream = new MemoryStream())
            {
                // Only JPEG takes a quality value, passed through the encoder's Quality parameter
                // (0–100). PNG and BMP use the built-in encoders with no settings.
                if (format == PhotoFormat.Jpg)
                {
                    var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                    image.Save(stream, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), parameters);
                }
                else
                {
                    image.Save(stream, format == PhotoFormat.Png ? ImageFormat.Png : ImageFormat.Bmp);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes the photo of each listed name to folderPath as name.fileType and logs it; a null photo counts
        /// as without photo. A failure to list the objects comes back as the message.
        /// </summary>
        internal static string ExportPhotos(Func<List<Tuple<string, Func<byte[]>>>> listObjects, string fileType,
            BackgroundWorker worker, string folderPath, out int processedCount, out int exportedPhotosCount,
            out int objWithoutPhotosCount, out int errorsCount, Logs logs)
        {
            // The out counts are set before the try, so they hold values even when the whole
            // export fails and only a message is returned.
            processedCount = exportedPhotosCount = objWithoutPhotosCount = errorsCount = 0;
            try
            {
                // fileType is matched without regard to case, so "jpg", "PNG" and "Bmp" all work.
                // An unknown type throws here, and its message is returned before anything is
                // listed.
                var format = (PhotoFormat)Enum.Parse(typeof(PhotoFormat), fileType, true);
                int quality = AppSettings.Load().ImageQuality;
                // The listing runs inside the outer try, so a connection, bind or HTTP failure
                // comes back as its own message, e.g. "Invalid Credentials".
                List<Tuple<string, Func<byte[]>>> objects = listObjects();
                foreach (Tuple<string, Func<byte[]>> obj in objects)
                {
                    processedCount++;
                    // The entry is added before the photo is fetched, so an object that fails
                    // still appears in the log, with status Error and the exception's message.
                    var logEntry = new LogEntry(obj.Item1, LogEntryStatus.NoStatus);
                    logs.Add(logEntry);
                    try
                    {
                        byte[] photo = obj.Item2();
                        if (photo == null)
                        {
                            logEntry.Status = LogEntryStatus.NoPhoto;
                            objWithoutPhotosCount++;
                        }
                        else
                        {
                            // The photo is decoded and re-encoded, not copied, so the file's
                            // format follows fileType whatever format was stored.
                            using (Image image = Image.FromStream(new MemoryStream(photo)))
                            {
                                // The file name is the listed name plus fileType as given, e.g.
                                // "jsmith" and "jpg" give jsmith.jpg; two objects with the same
                                // name write to the same file.
                                File.WriteAllBytes(Path.Combine(folderPath, obj.Item1 + "." + fileType), image.GetImageBytes(format, quality));
                            }
                            logEntry.Status = LogEntryStatus.Exported;
                            exportedPhotosCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        logEntry.Status = LogEntryStatus.Error;
                        logEntry.ErrorMessage = ex.Message;
                        errorsCount++;
                    }
                    // Progress is the percentage handled so far, by integer division, e.g. 3 of 8
                    // gives 37. It is reported after errors too, so the last object gives 100.
                    worker.ReportProgress(processedCount * 100 / objects.Count);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Format("Exported {0} photo(s), without photo {1}, errors {2}", exportedPhotosCount, objWithoutPhotosCount, errorsCount);
        }
    }
}
