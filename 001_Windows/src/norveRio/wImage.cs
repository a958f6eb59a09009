using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace norveRio
{
    public static class wImage
    {
        /// <summary>
        /// 인코딩된 이미지 바이트를 화면용 비트맵으로 (스트림을 붙잡지 않게 바로 읽어 고정한다). 실패하면 null.
        /// </summary>
        public static BitmapImage load(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            try
            {
                BitmapImage image = new BitmapImage();

                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();

                return image;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[wImage] Failed to load an image.");
                return null;
            }
        }

        /// <summary>
        /// 이미지를 width x height 로 맞춰 format 으로 다시 인코딩한다.
        /// keepRatio: true 면 비율을 지켜 상자 안에 들어가게 줄이고, false 면 상자를 꽉 채우고 넘치는 쪽을 가운데 기준으로 잘라낸다.
        /// limitToOriginal: true 면 원본보다 크게 키우지 않는다.
        /// </summary>
        public static bool resizeImage(byte[] source, out byte[] result, ImageFormat format, int width, int height, bool keepRatio, bool limitToOriginal)
        {
            result = null;

            try
            {
                using (MemoryStream input = new MemoryStream(source))
                using (Image original = Image.FromStream(input))
                {
                    int targetWidth = width;
                    int targetHeight = height;
                    Rectangle sourceRect = new Rectangle(0, 0, original.Width, original.Height);

                    if (keepRatio)
                    {
                        double scale = Math.Min((double)width / original.Width, (double)height / original.Height);

                        if (limitToOriginal)
                            scale = Math.Min(scale, 1.0);

                        targetWidth = Math.Max(1, (int)Math.Round(original.Width * scale));
                        targetHeight = Math.Max(1, (int)Math.Round(original.Height * scale));
                    }
                    else
                    {
                        double targetRatio = (double)width / height;
                        double sourceRatio = (double)original.Width / original.Height;

                        if (sourceRatio > targetRatio)
                        {
                            int cropWidth = (int)Math.Round(original.Height * targetRatio);
                            sourceRect = new Rectangle((original.Width - cropWidth) / 2, 0, cropWidth, original.Height);
                        }
                        else if (sourceRatio < targetRatio)
                        {
                            int cropHeight = (int)Math.Round(original.Width / targetRatio);
                            sourceRect = new Rectangle(0, (original.Height - cropHeight) / 2, original.Width, cropHeight);
                        }

                        if (limitToOriginal && (sourceRect.Width < width || sourceRect.Height < height))
                        {
                            double scale = Math.Min((double)sourceRect.Width / width, (double)sourceRect.Height / height);

                            targetWidth = Math.Max(1, (int)Math.Round(width * scale));
                            targetHeight = Math.Max(1, (int)Math.Round(height * scale));
                        }
                    }

                    using (Bitmap bitmap = new Bitmap(targetWidth, targetHeight))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            graphics.CompositingQuality = CompositingQuality.HighQuality;
                            graphics.DrawImage(original, new Rectangle(0, 0, targetWidth, targetHeight), sourceRect, GraphicsUnit.Pixel);
                        }

                        using (MemoryStream output = new MemoryStream())
                        {
                            bitmap.Save(output, format);
                            result = output.ToArray();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[wImage] Failed to resize an image.");
                return false;
            }
        }
    }
}
