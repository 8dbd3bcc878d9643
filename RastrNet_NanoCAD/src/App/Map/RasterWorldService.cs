/*
 * Links raster images placed in the active drawing's model space to world files, and reads world
 * files back into drawing extents. CollectRasters derives six world parameters for each usable
 * raster. RelinkRasters then takes that list and, for rasters outside the drawing folder, may copy
 * them in; it writes .wld and .pgw beside each target and points the image definition at the copy.
 * The candidates carry ObjectIds, so they must come from the same active document. The reading
 * side scans a folder for images with world files, turns each into an axis-aligned extent and
 * picks one that covers a requested box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace App.Map
{
    using Document = HostMgd.ApplicationServices.Document;
    public static class RasterWorldService
    {
        /// <summary>
        /// Parameters are world-file lines A, D, B, E, C, F in declaration order, with C and F at
        /// the centre of the top-left pixel. IsInFolder records whether FilePath starts with the
        /// drawing folder.
        /// </summary>
        public struct RasterCandidate
        {
            public ObjectId ImageDefId;
            public string FilePath;
            public double PixelSizeX;
            public double RotationY;
            public double RotationX;
            public double PixelSizeY;
            public double OriginX;
            public double OriginY;
            public bool IsInFolder;
        }

        /// <summary>
        /// Any value other than Always or Never reaches the default branch in RelinkRasters, which
        /// asks the user.
        /// </summary>
        public enum CopyPolicy
        {
            Always,
            Never,
            Prompt
        }

        /// <summary>
        /// Axis-aligned bounds in drawing units, spanning the outer edges of the raster's pixels.
        /// </summary>
        public struct RasterExtent
        {
            public string FilePath;
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }

        /// <summary>
        /// Maps pixel (column, row) to world coordinates, with steps per column and per row on each
        /// axis and the origin at the centre of pixel (0, 0).
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct WorldTransform
        {
            public double OriginX;
            public double ColumnStepX;
            public double RowStepX;
            public double OriginY;
            public double ColumnStepY;
            public double RowStepY;
        }

        /// <summary>
        /// Only read to tag the "saved" log line with the host.
        /// </summary>
        private static readonly bool isAutoCad;

        /// <summary>
        /// Walks non-erased model-space entities and keeps raster images whose definition opens and
        /// whose file exists and loads with non-zero size. Their world parameters must also be
        /// derivable. A bad raster is skipped, logged or silently, and never throws out of this
        /// method. With no active document the list is empty.
        /// </summary>
        public static List<RasterCandidate> CollectRasters(string drawingFolder)
        {
            List<RasterCandidate> candidates = new List<RasterCandidate>();
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return candidates;
            }
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        if (!id.IsErased)
                        {
                            // The as cast yields null for entities that are not rasters, so those
                            // are passed over.
                            RasterImage image = transaction.GetObject(id, OpenMode.ForRead) as RasterImage;
                            if (image != null)
                            {
                                RasterImageDef imageDef;
                                string sourcePath;
                                try
                                {
                                    imageDef = (RasterImageDef)transaction.GetObject(image.ImageDefId, OpenMode.ForRead);
                                    sourcePath = imageDef.SourceFileName ?? "";
                                }
                                catch
                                {
                                    continue;
                                }
                                if (!string.IsNullOrEmpty(sourcePath))
                                {
                                    if (!File.Exists(sourcePath))
                                    {
                                        DiagnosticLog.LogLine("[Wrd] skip (файл недоступен): " + sourcePath);
                                    }
                                    else
                                    {
                                        int width;
                                        int height;
                                        try
                                        {
                                            // The whole image is loaded only to learn its pixel
                                            // size; a file GDI+ cannot open is skipped silently.
                                            using (Bitmap bitmap = new Bitmap(sourcePath))
                                            {
                                                width = bitmap.Width;
                                                height = bitmap.Height;
                                            }
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                        if (width > 0 && height > 0)
                                        {
                                            double pixelSizeX, rotationY, rotationX, pixelSizeY, originX, originY;
                                            try
                                            {
                                                ComputeWorldParams(image, width, height, out pixelSizeX, out rotationY, out rotationX, out pixelSizeY, out originX, out originY);
                                            }
                                            catch (Exception ex)
                                            {
                                                DiagnosticLog.LogLine("[Wrd] skip (" + ex.Message + "): " + sourcePath);
                                                continue;
                                            }
                                            // In-folder is a case-insensitive prefix test on the
                                            // raw path strings.
                                            bool inFolder = sourcePath.StartsWith(drawingFolder, StringComparison.OrdinalIgnoreCase);
                                            candidates.Add(new RasterCandidate
                                            {
                                                ImageDefId = imageDef.ObjectId,
                                                FilePath = sourcePath,
                                                PixelSizeX = pixelSizeX,
                                                RotationY = rotationY,
                                                RotationX = rotationX,
                                                PixelSizeY = pixelSizeY,
                                                OriginX = originX,
                                                OriginY = originY,
                                                IsInFolder = inFolder
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Commits a transaction in which nothing was opened for write.
                    transaction.Commit();
                }
            }
            return candidates;
        }

        /// <summary>
        /// The direct route divides the drawing extents by the pixel counts. It is used only when
        /// the extents are non-degenerate, the image is not clipped and both axes align with X and
        /// Y to a relative 1e-9. Any other case uses the orientation vectors.
        /// </summary>
        private static void ComputeWorldParams(RasterImage image, int width, int height, out double pixelSizeX, out double rotationY, out double rotationX, out double pixelSizeY, out double originX, out double originY)
        {
            try
            {
                Extents3d extents = image.GeometricExtents;
                double eMnx = extents.MinPoint.X, eMny = extents.MinPoint.Y;
                double eMxx = extents.MaxPoint.X, eMxy = extents.MaxPoint.Y;
                double ew = eMxx - eMnx, eh = eMxy - eMny;
                // Degenerate extents (1e-6 or less on either axis) fall through to the orientation
                // vectors, and so does a rotated or clipped raster, whose extents are not its frame.
                Vector3d ax = GetAxisVector(image.Orientation, "Xaxis", "XAxis"), ay = GetAxisVector(image.Orientation, "Yaxis", "YAxis");
                if (ew > 1e-6 && eh > 1e-6 && !image.IsClipped && Math.Abs(ax.Y) <= 1e-9 * Math.Abs(ax.X) && Math.Abs(ay.X) <= 1e-9 * Math.Abs(ay.Y))
                {
                    // Extents 100..300 by 500..650 on a 400×300 image give steps of 0.5 and 0.5,
                    // so A = 0.5, E = -0.5, C = 100.25 and F = 649.75.
                    double sx = ew / width, sy = eh / height;
                    if (!IsPlausibleStep(sx) || !IsPlausibleStep(sy))
                    {
                        // This exception is rethrown past the general catch, so CollectRasters
                        // logs and skips the raster instead of trying the orientation route.
                        throw new InvalidOperationException(
                            $"неправдоподобный размер растра в чертеже {ew:F2}×{eh:F2} м " +
                            $"при {width}×{height} px (шаг {sx:R}×{sy:R}). Сначала исправьте вставку этого растра.");
                    }
                    pixelSizeX = sx;
                    rotationY = 0;
                    rotationX = 0;
                    pixelSizeY = -sy;
                    originX = eMnx + sx / 2; // центр левого столбца ПИКСЕЛЕЙ (не ребра)
                    originY = eMxy - sy / 2; // центр верхней строки ПИКСЕЛЕЙ
                    DiagnosticLog.LogLine($"[Wrd] extents [{eMnx:F3},{eMny:F3}..{eMxx:F3},{eMxy:F3}] px={width}x{height} step={sx:R}x{sy:R}");
                    return;
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { DiagnosticLog.LogLine("[Wrd] extents fail: " + ex.Message); }

            // Reached when the direct-route conditions fail or when any other exception in it was
            // logged.
            CoordinateSystem3d orientation = image.Orientation;
            Point3d origin = orientation.Origin;
            Vector3d vecX = GetAxisVector(orientation, "Xaxis", "XAxis");
            Vector3d vecY = GetAxisVector(orientation, "Yaxis", "YAxis");
            double len = Math.Sqrt(vecX.X * vecX.X + vecX.Y * vecX.Y);
            double len2 = Math.Sqrt(vecY.X * vecY.X + vecY.Y * vecY.Y);
            // An axis vector whose length is itself a plausible step counts as one pixel.
            // Otherwise it is taken to span the whole image and is divided by the pixel count:
            // length 1000 on a 2000-pixel width gives kx = 1/2000 and a step of 0.5.
            double kx = IsPlausibleStep(len) ? 1.0 : 1.0 / width;
            double ky = IsPlausibleStep(len2) ? 1.0 : 1.0 / height;
            double cv = vecX.X * kx, cy = vecX.Y * kx, rv = vecY.X * ky, ry = vecY.Y * ky;
            // World rows run downward while the orientation Y axis points up, so the row terms are
            // negated: B = -rv and E = -ry.
            pixelSizeX = cv; rotationY = cy; rotationX = -rv; pixelSizeY = -ry;
            // Origin is the lower-left corner, so the top-left pixel centre is half a column right
            // and height - 0.5 rows up. Origin (100, 500) with step 0.5 and height 300 gives C =
            // 100.25 and F = 649.75, the same as the direct route.
            originX = origin.X + 0.5 * cv + (height - 0.5) * rv;
            originY = origin.Y + 0.5 * cy + (height - 0.5) * ry;
            // A step still outside the plausible range aborts here, so no world file is produced
            // for the raster.
            if (!IsPlausibleStep(Math.Abs(pixelSizeX)) || !IsPlausibleStep(Math.Abs(pixelSizeY)))
                throw new InvalidOperationException($"не удалось определить шаг растра (A={pixelSizeX:R}, E={pixelSizeY:R}) — world не записан.");
            DiagnosticLog.LogLine($"[Wrd] orientation fallback kx={kx:R} ky={ky:R} step={pixelSizeX:R}x{pixelSizeY:R}");
        }

        /// <summary>
        /// Handles candidates in order inside one transaction and returns four counts. Written and
        /// Skipped count world files that changed or were left alone. Copied counts rasters routed
        /// into the drawing folder, and Rejected counts outside rasters whose copy was declined;
        /// those get no world file at all. With no active document every count is zero.
        /// </summary>
        public static (int Written, int Copied, int Skipped, int Rejected) RelinkRasters(List<RasterCandidate> candidates, CopyPolicy policy, string drawingFolder)
        {
            int written = 0, copied = 0, skipped = 0, rejected = 0;
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return (0, 0, 0, 0);
            }
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (RasterCandidate candidate in candidates)
                    {
                        string targetPath = candidate.FilePath;
                        if (!candidate.IsInFolder)
                        {
                            bool copy;
                            switch (policy)
                            {
                                case CopyPolicy.Always:
                                    copy = true;
                                    break;
                                case CopyPolicy.Never:
                                    copy = false;
                                    break;
                                default:
                                    {
                                        const string question = "Скопировать растр в папку чертежа и привязать world к копии?\n\n";
                                        string message = question + candidate.FilePath + "\n\nНет — растр останется как есть, world для него НЕ пишется\n";
                                        // Prompt asks once per outside raster with a Yes/No box,
                                        // and No counts as rejected.
                                        copy = System.Windows.Forms.MessageBox.Show(message + "(файл вне папки чертежа общий для нескольких чертежей).",
                                            "Rstr_Save_Wrd", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) ==
                                            System.Windows.Forms.DialogResult.Yes;
                                        break;
                                    }
                            }
                            if (!copy)
                            {
                                rejected++;
                                DiagnosticLog.LogLine("[Wrd] skip (вне папки чертежа, копирование отклонено): " + candidate.FilePath);
                                continue;
                            }
                            // Copied counts every accepted outside raster, even when CopyIfNewer
                            // finds a matching target and copies nothing.
                            targetPath = GetTargetPath(drawingFolder, candidate.FilePath);
                            CopyIfNewer(candidate.FilePath, targetPath);
                            copied++;
                        }
                        // The world file goes next to the target, so after a copy it belongs to
                        // the copy and the outside original is not touched.
                        if (WriteWorldIfChanged(targetPath, candidate.PixelSizeX, candidate.RotationY, candidate.RotationX, candidate.PixelSizeY, candidate.OriginX, candidate.OriginY))
                        {
                            written++;
                        }
                        else
                        {
                            skipped++;
                        }
                        // Relinking happens only when the target differs from the original path,
                        // ignoring case, so in-folder rasters keep their link. A failed Load is
                        // ignored and the new path is kept.
                        if (!string.Equals(targetPath, candidate.FilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                RasterImageDef rasterImageDef = (RasterImageDef)transaction.GetObject(candidate.ImageDefId, OpenMode.ForWrite);
                                rasterImageDef.SourceFileName = targetPath;
                                try
                                {
                                    rasterImageDef.Load();
                                }
                                catch
                                {
                                }
                                DiagnosticLog.LogLine("[Wrd] relink -> " + targetPath);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog.LogLine("[Wrd] relink fail " + targetPath + ": " + ex.Message);
                            }
                        }
                    }
                    // An exception from copying or writing leaves the loop before this Commit. The
                    // disposed transaction then drops relinks made earlier in the call, while
                    // files already copied or written stay on disk.
                    transaction.Commit();
                }
            }
            return (written, copied, skipped, rejected);
        }

        /// <summary>
        /// A same-named file in the folder is reused when its size matches and its write time is
        /// within 2 s of the source; otherwise a name with a local yyyyMMdd_HHmmss suffix (and a
        /// counter while that name is taken) is chosen so the existing file is kept.
        /// </summary>
        private static string GetTargetPath(string folder, string sourcePath)
        {
            string fileName = Path.GetFileName(sourcePath);
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
            {
                return path;
            }
            FileInfo sourceInfo = new FileInfo(sourcePath);
            FileInfo targetInfo = new FileInfo(path);
            if (sourceInfo.Length == targetInfo.Length && (sourceInfo.LastWriteTimeUtc - targetInfo.LastWriteTimeUtc).Duration() < TimeSpan.FromSeconds(2.0))
            {
                return path;
            }
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
            string extension = Path.GetExtension(sourcePath);
            string stamp = fileNameWithoutExtension + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string stamped = Path.Combine(folder, stamp + extension);
            // The counter starts at 2, giving stamp_2, stamp_3 and so on until a free name is
            // found.
            for (int n = 2; File.Exists(stamped); n++) stamped = Path.Combine(folder, stamp + "_" + n + extension);
            return stamped;
        }

        /// <summary>
        /// Skips when both paths resolve to the same file, ignoring case, or when the target has
        /// the same length and a write time within 2 s. In every other case the target is
        /// overwritten.
        /// </summary>
        private static void CopyIfNewer(string sourcePath, string targetPath)
        {
            if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (File.Exists(targetPath))
            {
                FileInfo sourceInfo = new FileInfo(sourcePath);
                FileInfo targetInfo = new FileInfo(targetPath);
                if (sourceInfo.Length == targetInfo.Length && (sourceInfo.LastWriteTimeUtc - targetInfo.LastWriteTimeUtc).Duration() < TimeSpan.FromSeconds(2.0))
                {
                    return;
                }
            }
            File.Copy(sourcePath, targetPath, overwrite: true);
            DiagnosticLog.LogLine("[Wrd] copy " + Path.GetFileName(sourcePath) + " -> " + targetPath);
        }

        /// <summary>
        /// Compares against the first readable world file for path, in TryReadWorld's order. Both
        /// outputs are rewritten only when any of the six values differs beyond NearlyEqual, and
        /// true means they were written.
        /// </summary>
        private static bool WriteWorldIfChanged(string path, double pixelSizeX, double rotationY, double rotationX, double pixelSizeY, double originX, double originY)
        {
            double[] existing;
            if (TryReadWorld(path, out existing) && NearlyEqual(existing[0], pixelSizeX) && NearlyEqual(existing[1], rotationY) && NearlyEqual(existing[2], rotationX) && NearlyEqual(existing[3], pixelSizeY)
                && NearlyEqual(existing[4], originX) && NearlyEqual(existing[5], originY))
            {
                DiagnosticLog.LogLine("[Wrd] unchanged " + Path.GetFileName(path));
                return false;
            }
            WriteWorldFiles(path, pixelSizeX, rotationY, rotationX, pixelSizeY, originX, originY);
            DiagnosticLog.LogLine($"[Wrd] saved {Path.GetFileName(path)} host={(isAutoCad ? "AC" : "NC")} A={pixelSizeX:R} D={rotationY:R} B={rotationX:R} E={pixelSizeY:R} C={originX:R} F={originY:R}");
            return true;
        }

        /// <summary>
        /// Relative tolerance of 1e-9 with a floor of 1: values below 1 must match within 1e-9
        /// absolute, while coordinates near 5,000,000 match within 0.005.
        /// </summary>
        private static bool NearlyEqual(double first, double second)
        {
            double magnitude = Math.Max(1.0, Math.Max(Math.Abs(first), Math.Abs(second)));
            return Math.Abs(first - second) <= 1E-09 * magnitude;
        }

        /// <summary>
        /// Writes one value per line in A, D, B, E, C, F order, using round-trip "R" formatting in
        /// the invariant culture, so TryReadWorld reads back the same doubles. Identical text goes
        /// to .wld and .pgw, named after the image without its extension, and replaces any existing
        /// files.
        /// </summary>
        internal static void WriteWorldFiles(string path, double pixelSizeX, double rotationY, double rotationX, double pixelSizeY, double originX, double originY)
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine(pixelSizeX.ToString("R", invariantCulture));
            stringBuilder.AppendLine(rotationY.ToString("R", invariantCulture));
            stringBuilder.AppendLine(rotationX.ToString("R", invariantCulture));
            stringBuilder.AppendLine(pixelSizeY.ToString("R", invariantCulture));
            stringBuilder.AppendLine(originX.ToString("R", invariantCulture));
            stringBuilder.AppendLine(originY.ToString("R", invariantCulture));
            string text = stringBuilder.ToString();
            string basePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            File.WriteAllText(basePath + ".wld", text);
            File.WriteAllText(basePath + ".pgw", text);
        }

        /// <summary>
        /// Tries each name as a public instance property, then as a public parameterless method,
        /// and returns the first match, so either spelling of the axis member is accepted. If none
        /// matches, it throws.
        /// </summary>
        private static Vector3d GetAxisVector(CoordinateSystem3d coordinateSystem, params string[] names)
        {
            Type type = coordinateSystem.GetType();
            foreach (string name in names)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    return (Vector3d)property.GetValue(coordinateSystem, null);
                }
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return (Vector3d)method.Invoke(coordinateSystem, null);
                }
            }
            throw new InvalidOperationException("CoordinateSystem3d: не найден член оси (" + string.Join("/", names) + ")");
        }

        /// <summary>
        /// Tries .wld, .pgw, .tfw and .jgw beside the image, in that order. A file that is missing,
        /// has fewer than six lines or fails to parse in its first six lines is passed over, and
        /// lines after the sixth are ignored. An exception stops the search, is logged, and returns
        /// false with world left null.
        /// </summary>
        public static bool TryReadWorld(string imagePath, out double[] world)
        {
            world = null;
            try
            {
                string basePath = Path.Combine(Path.GetDirectoryName(imagePath) ?? "", Path.GetFileNameWithoutExtension(imagePath));
                string[] extensions = new string[4] { ".wld", ".pgw", ".tfw", ".jgw" };
                foreach (string extension in extensions)
                {
                    string path = basePath + extension;
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length < 6)
                    {
                        continue;
                    }
                    double[] values = new double[6];
                    bool parsed = true;
                    for (int j = 0; j < 6; j++)
                    {
                        if (!TryParseNumber(lines[j], out values[j]))
                        {
                            parsed = false;
                            break;
                        }
                    }
                    if (parsed)
                    {
                        world = values;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Wrd] TryReadWorld fail: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Tries the invariant culture, then the current culture, then the invariant culture with
        /// commas turned into dots. "0,5" fails the first try and, if the current culture rejects
        /// it too, becomes "0.5" on the third. Null reads as empty and fails all three.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            text = (text ?? "").Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Loads the image for its size and turns the world values into the box spanned by the
        /// outer pixel corners. It throws on an unloadable file, a zero size, or values that fit
        /// neither convention.
        /// </summary>
        public static RasterExtent ReadRasterBounds(string imagePath, double[] world)
        {
            WorldTransform transform;
            int width;
            int height;
            using (Bitmap bitmap = new Bitmap(imagePath))
            {
                width = bitmap.Width;
                height = bitmap.Height;
            }
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException("Нулевой размер: " + imagePath);
            }
            double valueA = world[0];
            double valueD = world[1];
            double valueB = world[2];
            double valueE = world[3];
            transform.OriginX = world[4];
            transform.OriginY = world[5];
            double absA = Math.Abs(valueA);
            double absE = Math.Abs(valueE);
            double stepX = absA / width;
            double stepY = absE / height;
            double scaleX;
            double scaleY;
            // Two conventions are accepted. A and E are either per-pixel steps (logged as ESRI) or
            // the full frame size, which is divided by width and height (logged as FULLBBOX). A =
            // 1000 on a 2000-pixel image fails the first test and gives 0.5 under the second. When
            // both readings are plausible, the per-pixel one wins.
            if (IsPlausibleStep(absA) && IsPlausibleStep(absE))
            {
                scaleX = 1.0;
                scaleY = 1.0;
            }
            else if (IsPlausibleStep(stepX) && IsPlausibleStep(stepY))
            {
                scaleX = 1.0 / width;
                scaleY = 1.0 / height;
            }
            else
            {
                throw new InvalidOperationException($"world-файл не читается ни в одной конвенции: шаг {absA:R} или {stepX:R} м/px. " + "Выполните Rstr_Save_Wrd в исходном чертеже.");
            }
            // D and B are scaled with their column and row, so a rotated frame keeps its shape.
            transform.ColumnStepX = valueA * scaleX;
            transform.ColumnStepY = valueD * scaleX;
            transform.RowStepX = valueB * scaleY;
            transform.RowStepY = valueE * scaleY;
            // Corners at column and row 0 and at width and height, shifted by -0.5 in WorldX, land
            // on the outer pixel edges: C = 100.25, A = 0.5 and width 400 give 100 and 300. Taking
            // min and max over all four corners also covers rotated frames.
            double minX = Math.Min(Math.Min(WorldX(0.0, 0.0, ref transform), WorldX(width, 0.0, ref transform)), Math.Min(WorldX(0.0, height, ref transform), WorldX(width, height, ref transform)));
            double maxX = Math.Max(Math.Max(WorldX(0.0, 0.0, ref transform), WorldX(width, 0.0, ref transform)), Math.Max(WorldX(0.0, height, ref transform), WorldX(width, height, ref transform)));
            double minY = Math.Min(Math.Min(WorldY(0.0, 0.0, ref transform), WorldY(width, 0.0, ref transform)), Math.Min(WorldY(0.0, height, ref transform), WorldY(width, height, ref transform)));
            double maxY = Math.Max(Math.Max(WorldY(0.0, 0.0, ref transform), WorldY(width, 0.0, ref transform)), Math.Max(WorldY(0.0, height, ref transform), WorldY(width, height, ref transform)));
            DiagnosticLog.LogLine($"[Wrd] read {Path.GetFileName(imagePath)} conv={((scaleX == 1.0) ? "ESRI" : "FULLBBOX")} step={Math.Abs(transform.ColumnStepX):R} frame={maxX - minX:R}x{maxY - minY:R}");
            return new RasterExtent
            {
                FilePath = imagePath,
                MinX = minX,
                MinY = minY,
                MaxX = maxX,
                MaxY = maxY
            };
        }

        /// <summary>
        /// Accepts 0.0001 through 500 inclusive; NaN fails both comparisons and is rejected.
        /// </summary>
        private static bool IsPlausibleStep(double step)
        {
            if (step >= 0.0001)
            {
                return step <= 500.0;
            }
            return false;
        }

        /// <summary>
        /// Scans only the top level of the folder, PNGs first and then TIFFs; the three-letter
        /// "*.tif" pattern also matches .tiff. A missing folder gives an empty list.
        /// </summary>
        public static List<RasterExtent> ScanRasterFolder(string folder)
        {
            List<RasterExtent> list = new List<RasterExtent>();
            if (!Directory.Exists(folder))
            {
                return list;
            }
            string[] files = Directory.GetFiles(folder, "*.png");
            foreach (string path in files)
            {
                TryAddRaster(path, list);
            }
            files = Directory.GetFiles(folder, "*.tif");
            foreach (string path2 in files)
            {
                TryAddRaster(path2, list);
            }
            return list;
        }

        /// <summary>
        /// Images without a readable world file, and those whose bounds throw, are dropped
        /// silently.
        /// </summary>
        private static void TryAddRaster(string imagePath, List<RasterExtent> extents)
        {
            double[] world;
            if (!TryReadWorld(imagePath, out world))
            {
                return;
            }
            try
            {
                extents.Add(ReadRasterBounds(imagePath, world));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when any non-erased model-space raster's definition resolves to the same
        /// full path, ignoring case. An unresolvable imagePath or no active document gives false,
        /// and definitions that fail to open are ignored.
        /// </summary>
        public static bool IsRasterLinkedInDrawing(string imagePath)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return false;
            }
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(imagePath);
            }
            catch
            {
                return false;
            }
            bool result = false;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId item in (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        if (!item.IsErased)
                        {
                            RasterImage rasterImage = transaction.GetObject(item, OpenMode.ForRead) as RasterImage;
                            if (rasterImage == null)
                            {
                                continue;
                            }
                            try
                            {
                                RasterImageDef rasterImageDef = (RasterImageDef)transaction.GetObject(rasterImage.ImageDefId, OpenMode.ForRead);
                                if (!string.IsNullOrEmpty(rasterImageDef.SourceFileName) && Path.GetFullPath(rasterImageDef.SourceFileName).Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    result = true;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// Matches substrings of the lower-cased file name in a fixed order, so the first listed
        /// keyword wins, and no match returns null.
        /// </summary>
        public static string GetSourceTag(string imagePath)
        {
            string text = Path.GetFileName(imagePath).ToLowerInvariant();
            if (text.Contains("fgislk"))
            {
                return "RSTR_FGISLK";
            }
            if (text.Contains("yandex"))
            {
                return "RSTR_YANDEX";
            }
            if (text.Contains("google"))
            {
                return "RSTR_GOOGLE";
            }
            if (text.Contains("nspd"))
            {
                return "RSTR_NSPD";
            }
            return null;
        }

        /// <summary>
        /// Rescans the folder on every call and returns the first raster in scan order whose extent
        /// contains the whole box, edges included.
        /// </summary>
        public static bool FindRasterCovering(string folder, double minX, double minY, double maxX, double maxY, out string imagePath)
        {
            List<RasterExtent> list = ScanRasterFolder(folder);
            foreach (RasterExtent item in list)
            {
                if (item.MinX <= minX && item.MaxX >= maxX && item.MinY <= minY && item.MaxY >= maxY)
                {
                    imagePath = item.FilePath;
                    return true;
                }
            }
            imagePath = null;
            return false;
        }

        /// <summary>
        /// Column and row are shifted by 0.5 because the origin is the centre of pixel (0, 0);
        /// WorldY applies the same shift.
        /// </summary>
        private static double WorldX(double column, double row, ref WorldTransform transform)
        {
            return transform.OriginX + (column - 0.5) * transform.ColumnStepX + (row - 0.5) * transform.RowStepX;
        }

        private static double WorldY(double column, double row, ref WorldTransform transform)
        {
            return transform.OriginY + (column - 0.5) * transform.ColumnStepY + (row - 0.5) * transform.RowStepY;
        }
    }
}
