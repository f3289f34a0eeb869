using ImageMagick;
using NODE.Core.Extensions;
using NODE.Core.Helpers;
using NODE.Core.Models;
using NODE.Infrastructure.Helpers;
using System;
using System.IO;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Renders a screenshot tilted in perspective with a faded mirrored copy beneath it, composited
    /// over a background picture.
    /// </summary>
    public class BackgroundImageGeneratorService
    {
        public BackgroundImageGeneratorService() { }

        public MagickImage GetBackgroundGradients()
        {
            // Resolves the resource from the program directory, as GetBackgroundImage does, so the
            // app finds it whatever its working directory.
            return new MagickImage(Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "DefaultBackground.jpg"));
        }
        public MagickImage GetBackgroundImage()
        {
            return new MagickImage(Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "DefaultBackground.jpg"));
        }

        /// <summary>
        /// Modifies and returns the background passed in, and resizes the image passed in, rather
        /// than working on copies.
        /// </summary>
        public MagickImage DrawImageOnBackground(MagickImage background, MagickImage image)
        {
            uint width = background.Width;
            uint height = background.Height;

            // Height is doubled because the picture and its reflection are stacked. For a
            // 1920x1080 background and a 1000x800 image, scale = min(1.92, 0.675) = 0.675, so the
            // image becomes 675x540.
            double scale = Math.Min((double)width / image.Width, (double)height / (image.Height*2));
            // Images are only ever shrunk, never enlarged.
            if (scale < 1) 
            {
                image.Resize((uint)(image.Width * scale), (uint)(image.Height * scale));
            }
            int size = 1;
            uint targetWidth = (uint)((long)image.Width * size);
            uint targetHeight = (uint)((long)image.Height * size);

            // Resize image proportionally to target width
            image.Resize(targetWidth, targetHeight);

            // Clone and flip the image for row 2 knobs
            using var imageFlipped = image.Clone();
            imageFlipped.Flip();

            // Room for the image, its reflection, and a 20-pixel gap between them; for 540 high
            // this is 1100.
            uint isometricHeight = targetHeight * 2 + 20; // Height of the combined image

            // Distortion parameters
            double xRot = 315.0;
            double yRot = 35.0;
            double zRot = 10.0;
            double fieldOfView = 2000.0;
            double viewerDist = 2600.0;

            // Integer division happens before conversion to double, so an odd width loses half a
            // pixel from the centre.
            double halfWidth = targetWidth / 2;
            double halfHeight = isometricHeight / 2;

            // Define corners of the rectangle in 3D space
            Point3D topLeft = new Point3D(0 - halfWidth, 0 - halfHeight, 0);
            Point3D topRight = new Point3D((double)targetWidth - halfWidth, 0 - halfHeight, 0);
            Point3D bottomRight = new Point3D((double)targetWidth - halfWidth, (double)isometricHeight - halfHeight, 0);
            Point3D bottomLeft = new Point3D(0 - halfWidth, (double)isometricHeight - halfHeight, 0);

            // Rotate points
            topLeft = Rotate3D(topLeft, xRot, yRot, zRot);
            topRight = Rotate3D(topRight, xRot, yRot, zRot);
            bottomRight = Rotate3D(bottomRight, xRot, yRot, zRot);
            bottomLeft = Rotate3D(bottomLeft, xRot, yRot, zRot);

            // Project points to 2D
            var projTL = ProjectPoint(topLeft, fieldOfView, viewerDist, targetWidth, isometricHeight);
            var projTR = ProjectPoint(topRight, fieldOfView, viewerDist, targetWidth, isometricHeight);
            var projBR = ProjectPoint(bottomRight, fieldOfView, viewerDist, targetWidth, isometricHeight);
            var projBL = ProjectPoint(bottomLeft, fieldOfView, viewerDist, targetWidth, isometricHeight);

            // Get distortion points for `DistortMethod.Perspective`
            double[] distortionPoints = new double[]
            {
                0, 0, projTL.x, projTL.y, // Top-left
                targetWidth, 0, projTR.x, projTR.y, // Top-right
                targetWidth, isometricHeight, projBR.x, projBR.y, // Bottom-right
                0, isometricHeight, projBL.x, projBL.y // Bottom-left
            };


            double[] TransformedValues = new double[8];
            for (int i = 0; i < 4; i++)
            {
                TransformedValues[i * 2] = distortionPoints[i * 4 + 2];
                TransformedValues[i * 2 + 1] = distortionPoints[i * 4 + 3];
            }

            // Corner points: (0, 0), (width, 0), (width, height), (0, height)
            // Transformed points: TransformedValues contains the distorted corner coordinates
            // Indices 0 to 7: [x1, y1, x2, y2, x3, y3, x4, y4]

            // Calculate the original and distorted coordinates
            double[] originalValues = new double[8];
            originalValues[0] = TransformedValues[0]; // topleft x
            originalValues[1] = TransformedValues[1]; // topleft y
            originalValues[2] = TransformedValues[2]; // topright x
            originalValues[3] = TransformedValues[3]; // topright y

            // Fraction of the stacked height taken by the upper image; for 540 of 1100 this is
            // about 0.49. It interpolates along the side edges to find where the upper image's
            // bottom corners land.
            double scaleValue = (double)targetHeight / (double)isometricHeight;
            originalValues[4] = TransformedValues[2] + scaleValue * (TransformedValues[4] - TransformedValues[2]); // bottomright x
            originalValues[5] = TransformedValues[3] + scaleValue * (TransformedValues[5] - TransformedValues[3]); // bottomright y
            originalValues[6] = TransformedValues[0] + scaleValue * (TransformedValues[6] - TransformedValues[0]); // bottomleft x
            originalValues[7] = TransformedValues[1] + scaleValue * (TransformedValues[7] - TransformedValues[1]); // bottomleft y

            // Find the bounding box of the original and distorted points
            double originalMinX = Math.Min(Math.Min(originalValues[0], originalValues[2]), Math.Min(originalValues[4], originalValues[6]));
            double originalMaxX = Math.Max(Math.Max(originalValues[0], originalValues[2]), Math.Max(originalValues[4], originalValues[6]));
            double originalMinY = Math.Min(Math.Min(originalValues[1], originalValues[3]), Math.Min(originalValues[5], originalValues[7]));
            double originalMaxY = Math.Max(Math.Max(originalValues[1], originalValues[3]), Math.Max(originalValues[5], originalValues[7]));

            int originalWidth = (int)(originalMaxX - originalMinX);
            int originalHeight = (int)(originalMaxY - originalMinY);

            double distortedMinX = Math.Min(Math.Min(TransformedValues[0], TransformedValues[2]), Math.Min(TransformedValues[4], TransformedValues[6]));
            double distortedMaxX = Math.Max(Math.Max(TransformedValues[0], TransformedValues[2]), Math.Max(TransformedValues[4], TransformedValues[6]));
            double distortedMinY = Math.Min(Math.Min(TransformedValues[1], TransformedValues[3]), Math.Min(TransformedValues[5], TransformedValues[7]));
            double distortedMaxY = Math.Max(Math.Max(TransformedValues[1], TransformedValues[3]), Math.Max(TransformedValues[5], TransformedValues[7]));

            int distortedWidth = (int)(distortedMaxX - distortedMinX);
            int distortedHeight = (int)(distortedMaxY - distortedMinY);

            using (var fadedisometricGradient = new MagickImage(MagickColors.Black, targetWidth, targetHeight))
            {
                // The grey gradient covers the top two thirds of the black mask and, copied into
                // alpha, makes the reflection fade out downwards.
                using (var greyGradient = new MagickImage("gradient:gray30-gray0", targetWidth, 2 * (targetHeight / 3)))
                {
                    fadedisometricGradient.Composite(greyGradient, 0, 0, CompositeOperator.Over);
                imageFlipped.Alpha(AlphaOption.Set);
                imageFlipped.Composite(fadedisometricGradient, CompositeOperator.CopyAlpha);
                }
            }

            // The canvas is at least as large as the projected outline so distorted pixels are not
            // clipped.
            using (var imageToDistort = new MagickImage(MagickColors.Transparent, (uint)Math.Max((long)targetWidth, distortedWidth), (uint)Math.Max((long)isometricHeight, distortedHeight)))
            {
                // Compose the image and its flipped copy onto the imageToDistort
                imageToDistort.Composite(image, 0, 0, CompositeOperator.Over);
                // Offset by the image height plus the same 20-pixel gap used in isometricHeight.
                imageToDistort.Composite(imageFlipped, 0, (int)targetHeight + 20, CompositeOperator.Over);

                // Apply the distortion
                imageToDistort.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                imageToDistort.Distort(DistortMethod.Perspective, distortionPoints);

                // Calculate the position to overlay the distorted image onto the background
                int x = (int)(((long)width - originalWidth) / 2 - originalMinX);
                int y = (int)(((long)height - originalHeight) / 2 - originalMinY);

                // Overlay the distorted image onto the background
                background.Composite(imageToDistort, x, y, CompositeOperator.Over);
            }

            return background;
        }

        // Function to rotate a point in 3D space
        private static Point3D Rotate3D(Point3D p, double rx, double ry, double rz)
        {
            // Convert degrees to radians
            double radX = rx * (Math.PI / 180.0);
            double radY = ry * (Math.PI / 180.0);
            double radZ = rz * (Math.PI / 180.0);

            // Rotate around X-axis
            double cosX = Math.Cos(radX);
            double sinX = Math.Sin(radX);
            double yTemp = p.Y * cosX - p.Z * sinX;
            double zTemp = p.Y * sinX + p.Z * cosX;
            p.Y = yTemp;
            p.Z = zTemp;

            // Rotate around Y-axis
            double cosY = Math.Cos(radY);
            double sinY = Math.Sin(radY);
            double xTemp = p.X * cosY + p.Z * sinY;
            zTemp = -p.X * sinY + p.Z * cosY;
            p.X = xTemp;
            p.Z = zTemp;

            // Rotate around Z-axis
            double cosZ = Math.Cos(radZ);
            double sinZ = Math.Sin(radZ);
            xTemp = p.X * cosZ - p.Y * sinZ;
            double yTempFinal = p.X * sinZ + p.Y * cosZ;
            p.X = xTemp;
            p.Y = yTempFinal;

            return p;
        }

        // Function to project a 3D point onto 2D space
        private static (double x, double y) ProjectPoint(Point3D p, double fieldOfView, double viewerDist, double w, double h)
        {
            double factor = fieldOfView / (viewerDist + p.Z);
            double x = p.X * factor;
            double y = p.Y * factor;

            // Shift the projection to the center of the image
            x += w / 2;
            y += h / 2;

            return (x, y);
        }
        // Point3D struct used in rotation and projection
        private struct Point3D
        {
            public double X, Y, Z;

            public Point3D(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }
    }
}
