/*
 * Finds a known colour chart in an image. The constructor reads a text description of one or more
 * charts, each a header line with name, size and fill order followed by one Lab value per patch.
 * It then records, for every patch, whether it is lighter, darker or about equal to each grid
 * neighbour in each linear sRGB channel. Search flood-fills the image into uniform regions, keeps
 * the roughly square ones, links each to its nearest similar neighbour to the right and below, and
 * turns the largest well-formed linked group into a grid. Holes in that grid are filled from
 * nearby squares, the grid is tried in four orientations against every chart's neighbour
 * relations, and the first good match is returned as a Target whose zones sample the full-size
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvovex.Library;
using System.Globalization;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalvovex.Core
{
    /// <summary>
    /// Instances are built once from chart text. Search reads ChartList, patchRelationList and
    /// MaxPatchSize but never assigns them, so every call works against the same parsed charts. All
    /// per-search state lives in local variables and in Square objects created inside that call.
    /// </summary>
    public class ChartSearcher
    {
        /// <summary>
        /// Charts in file order. The index of a chart here is also the index of its relation grid
        /// in patchRelationList, so the two lists are always added to together.
        /// </summary>
        private List<Chart> ChartList;
        /// <summary>
        /// One grid per chart, sized Row by Column, giving the expected brightness order between
        /// each patch and its four neighbours.
        /// </summary>
        private List<PatchRelation[,]> patchRelationList;
        /// <summary>
        /// Largest Row or Column seen across all charts. Search uses it to size a scratch grid so
        /// that a walk starting in its centre can go MaxPatchSize steps in any direction without
        /// leaving the array.
        /// </summary>
        private int MaxPatchSize;


        /// <summary>
        /// Expected comparison between one patch and its up, down, left and right neighbours, per
        /// red, green and blue channel. Each field is 1 when the patch is brighter by more than the
        /// ColorCompare threshold, -1 when it is darker, and 0 when the two are close or the
        /// neighbour lies outside the chart. Search treats 0 as no constraint.
        /// </summary>
        private struct PatchRelation
        {
            public int upR;
            public int upG;
            public int upB;
            public int downR;
            public int downG;
            public int downB;
            public int leftR;
            public int leftG;
            public int leftB;
            public int rightR;
            public int rightG;
            public int rightB;

            public PatchRelation(int upR, int upG, int upB,
                int downR, int downG, int downB,
                int leftR, int leftG, int leftB,
                int rightR, int rightG, int rightB)
            {
                this.upR = upR;
                this.upG = upG;
                this.upB = upB;

                this.downR = downR;
                this.downG = downG;
                this.downB = downB;

                this.leftR = leftR;
                this.leftG = leftG;
                this.leftB = leftB;

                this.rightR = rightR;
                this.rightG = rightG;
                this.rightB = rightB;
            }
        }

        /// <summary>
        /// Parses chart text line by line, using the first character of each line to decide what it
        /// is, then derives the relation grids. A line starting with % is skipped, a line starting
        /// with : must be a chart header, and any other line is read as a patch. Patch lines fill
        /// the most recently declared chart, so a patch line before the first header has no chart
        /// to go into and the list indexer throws.
        /// </summary>
        public ChartSearcher(string textData)
        {
            MaxPatchSize = int.MinValue;
            ChartList = new List<Chart>();
            patchRelationList = new List<PatchRelation[,]>();

            using (StringReader rd = new StringReader(textData))
            {
                int peekData;
                // Fill order of the current chart and the grid cell the next patch line goes into.
                // Each header resets all three, so patch positions never carry over between
                // charts.
                bool isRowFirst = false;
                int preParsedRowIndex = 0;
                int preParsedColumnIndex = 0;

                // Peek returns -1 at the end of the text, which ends the loop. Every branch
                // consumes a whole line with ReadLine, so the next Peek sees the start of the next
                // line. An empty line peeks as a line-break character, falls to the patch branch
                // and is ignored because the patch pattern does not match it.
                while ((peekData = rd.Peek()) >= 0)
                {
                    switch (peekData)
                    {
                        // Lines starting with % are discarded whole.
                        case '%':
                            rd.ReadLine();
                            break;
                        case ':':
                            // The header must contain Name, Row, Column and Order in this order,
                            // separated by a comma and a space, and is matched case-insensitively.
                            // The name and order are any run of non-space characters and the sizes
                            // are plain digits.
                            Match match = Regex.Match(rd.ReadLine(), @":Name=(\S+), Row=(\d+), Column=(\d+), Order=(\S+)", RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                string name = match.Groups[1].Value;
                                int row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                                int column = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                                // Only the first character of Order matters. Only an upper-case R
                                // selects row-first filling, because this character comparison is
                                // not affected by the IgnoreCase option of the pattern.
                                isRowFirst = match.Groups[4].Value[0] == 'R';

                                ChartList.Add(new Chart(name, row, column));
                                // A new struct array is all zeros, so every relation starts as no
                                // constraint until the loop after parsing fills it.
                                patchRelationList.Add(new PatchRelation[row, column]);
                                // For example, charts of 4x6 and 10x14 leave MaxPatchSize at 14.
                                // Starting from int.MinValue lets the first header set it.
                                MaxPatchSize = Math.Max(Math.Max(MaxPatchSize, row), column);
                                preParsedRowIndex = 0;
                                preParsedColumnIndex = 0;
                            }
                            else
                            {
                                // A line starting with a colon that lacks the header fields stops
                                // parsing with an exception, whereas an unreadable patch line is
                                // simply skipped.
                                throw new FileFormatException("Don't read chart head."); 
                            }
                            break;
                        default:
                            // The pattern is not anchored. It takes the first non-space token and
                            // the next three whitespace-separated numbers, such as A1 52.3 -10
                            // 7.5, and ignores anything after them. Numbers may be negative and
                            // may have a decimal point. They are parsed with the invariant
                            // culture, so a comma is never a decimal separator. Lines that do not
                            // match are skipped without advancing the cell.
                            Match match1 = Regex.Match(rd.ReadLine(), @"(\S+)(\s+)(-?\d+\.?\d*)(\s+)(-?\d+\.?\d*)(\s+)(-?\d+\.?\d*)");
                            if (match1.Success)
                            {
                                string patchName = match1.Groups[1].Value;
                                string patchL = match1.Groups[3].Value;
                                string patchA = match1.Groups[5].Value;
                                string patchB = match1.Groups[7].Value;

                                LabD50 lab = new LabD50(double.Parse(patchL, CultureInfo.InvariantCulture),
                                    double.Parse(patchA, CultureInfo.InvariantCulture), 
                                    double.Parse(patchB, CultureInfo.InvariantCulture));
                                Patch tempPatch = new Patch(patchName, lab);
                                // The patch goes into the cell of the last declared chart at the
                                // current position. The position then advances according to the
                                // fill order, whether or not the patch is valid.
                                ChartList[ChartList.Count - 1][preParsedRowIndex, preParsedColumnIndex] = tempPatch;

                                // Validity is decided inside Patch. Only valid patches raise the
                                // chart's ValidNumber, but invalid ones still occupy their cell.
                                if (tempPatch.Valid)
                                {
                                    ChartList[ChartList.Count - 1].ValidNumber += 1;
                                }

                                //row first
                                if (isRowFirst)
                                {
                                    // Row-first means the row index runs fastest, so patches fill
                                    // a column top to bottom before moving right. With Row=2 and
                                    // Column=3 the cells are taken as (0,0), (1,0), (0,1), (1,1),
                                    // (0,2), (1,2).
                                    if (preParsedRowIndex < ChartList[ChartList.Count - 1].Row - 1)
                                    {
                                        preParsedRowIndex++;
                                    }
                                    else
                                    {
                                        preParsedRowIndex = 0;
                                        preParsedColumnIndex++;
                                    }
                                }
                                else
                                {
                                    // Otherwise the column index runs fastest and the grid fills
                                    // row by row. With the same 2x3 chart the order is (0,0),
                                    // (0,1), (0,2), (1,0), (1,1), (1,2).
                                    if (preParsedColumnIndex < ChartList[ChartList.Count - 1].Column - 1)
                                    {
                                        preParsedColumnIndex++;
                                    }
                                    else
                                    {
                                        preParsedColumnIndex = 0;
                                        preParsedRowIndex++;
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            //init patch relation
            for (int chartIndex = 0; chartIndex < ChartList.Count; chartIndex++)
            {
                // Relations are computed only after the whole text is read, because each patch
                // needs all four of its neighbours already in place.
                Chart tempChart = ChartList[chartIndex];
                PatchRelation[,] relations = patchRelationList[chartIndex];
                int preRow = tempChart.Row;
                int preColumn = tempChart.Column;
                for (int preRowIndex = 0; preRowIndex < preRow; preRowIndex++)
                {
                    for (int preColumnIndex = 0; preColumnIndex < preColumn; preColumnIndex++)
                    {
                        Patch tempPatch = tempChart[preRowIndex, preColumnIndex];
                        // Each Lab value, held as D50, is converted through XYZ D50 and XYZ D65
                        // into linear sRGB so that comparisons are made per display channel.
                        // Neighbours are converted again for every comparison rather than cached.
                        LinearSrgb tempSrgb = tempPatch.Lab.ToXyz50().ToXyz65().ToLinearSrgb();
                        // Directions without a neighbour keep 0, which Search never counts as a
                        // required match.
                        int upR = 0, upG = 0, upB = 0;
                        int downR = 0, downG = 0, downB = 0; 
                        int leftR = 0, leftG = 0, leftB = 0;
                        int rightR = 0, rightG = 0, rightB = 0;

                        // A neighbour above exists only below the first row. The left, down and
                        // right cases are guarded the same way against the chart edges, so the
                        // chart indexer only receives cells inside Row by Column.
                        if (preRowIndex > 0)
                        {
                            Patch upPatch = tempChart[preRowIndex - 1, preColumnIndex];
                            LinearSrgb upSrgb = upPatch.Lab.ToXyz50().ToXyz65().ToLinearSrgb();
                            // The current patch is passed first, so upR is 1 when this patch is
                            // redder than the one above. Search compares this with the sign of
                            // current minus neighbour, which keeps both sides in the same
                            // direction.
                            upR = ColorCompare(tempSrgb.RC, upSrgb.RC);
                            upG = ColorCompare(tempSrgb.GC, upSrgb.GC);
                            upB = ColorCompare(tempSrgb.BC, upSrgb.BC);
                        }
                        if (preColumnIndex > 0)
                        {
                            Patch leftPatch = tempChart[preRowIndex, preColumnIndex - 1];
                            LinearSrgb leftSrgb = leftPatch.Lab.ToXyz50().ToXyz65().ToLinearSrgb();
                            leftR = ColorCompare(tempSrgb.RC, leftSrgb.RC);
                            leftG = ColorCompare(tempSrgb.GC, leftSrgb.GC);
                            leftB = ColorCompare(tempSrgb.BC, leftSrgb.BC);
                        }
                        if (preRowIndex < preRow - 1)
                        {
                            Patch downPatch = tempChart[preRowIndex + 1, preColumnIndex];
                            LinearSrgb downSrgb = downPatch.Lab.ToXyz50().ToXyz65().ToLinearSrgb();
                            downR = ColorCompare(tempSrgb.RC, downSrgb.RC);
                            downG = ColorCompare(tempSrgb.GC, downSrgb.GC);
                            downB = ColorCompare(tempSrgb.BC, downSrgb.BC);
                        }
                        if (preColumnIndex < preColumn - 1)
                        {
                            Patch rightPatch = tempChart[preRowIndex, preColumnIndex + 1];
                            LinearSrgb rightSrgb = rightPatch.Lab.ToXyz50().ToXyz65().ToLinearSrgb();
                            rightR = ColorCompare(tempSrgb.RC, rightSrgb.RC);
                            rightG = ColorCompare(tempSrgb.GC, rightSrgb.GC);
                            rightB = ColorCompare(tempSrgb.BC, rightSrgb.BC);
                        }
                        relations[preRowIndex, preColumnIndex] = new PatchRelation(upR, upG, upB,
                            downR, downG, downB, leftR, leftG, leftB, rightR, rightG, rightB);
                    }
                }
            }
        }

        /// <summary>
        /// Three-way comparison with a dead band of 0.15 in linear sRGB units. For colorA 0.50 and
        /// colorB 0.30, the difference 0.20 exceeds 0.15 and gives 1. For 0.50 and 0.40, neither
        /// difference exceeds 0.15 and it gives 0. For 0.30 and 0.50 it gives -1. A difference of
        /// exactly 0.15 also gives 0.
        /// </summary>
        private static int ColorCompare(double colorA, double colorB)
        {
            if (colorA - colorB > 0.15)
            {
                return 1;
            }
            else if (colorB - colorA > 0.15)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// A candidate patch found in the image, plus the working state that later stages of Search
        /// attach to it: neighbour links, best link distances, a reusable visit flag and grid
        /// coordinates.
        /// </summary>
        private class Square
        {
            /// <summary>
            /// Centroid of the region's pixels in image coordinates. Search computes it from
            /// integer sums divided by an integer count, so detected centres are whole numbers,
            /// while filled-in squares may carry fractions.
            /// </summary>
            public double CenterX;
            public double CenterY;
            /// <summary>
            /// Width and Height are the region's bounding box in pixels.
            /// </summary>
            public int Width;
            public int Height;
            /// <summary>
            /// Mean colour of the region, taken from the searched image's data and in the same
            /// units as that image.
            /// </summary>
            public double Red;
            public double Green;
            public double Blue;
            /// <summary>
            /// Bounding-box area, not pixel count. It is used for sorting and for the 75 to 125
            /// percent size window when linking.
            /// </summary>
            public int Area;

            /// <summary>
            /// Up and Left are set only as back links, when another square picks this one as its
            /// Down or Right. The clean-up stage sets links to null in pairs where it removes them.
            /// </summary>
            public Square Up;
            public Square Down;
            public Square Left;
            public Square Right;

            /// <summary>
            /// Distance to the currently chosen Down or Right neighbour. It starts at
            /// double.MaxValue so the first candidate always wins. The angles are stored with each
            /// link so that clean-up can compare them with the group average.
            /// </summary>
            public double DownDistance;
            public double RightDistance;
            public double DownAngle;
            public double RightAngle;

            /// <summary>
            /// Visit marker shared by several stages of Search, each of which sets and clears it
            /// with its own meaning. The order of those stages matters, because each relies on the
            /// values the previous one left.
            /// </summary>
            public bool Flag;
            /// <summary>
            /// Grid position, assigned by walking links from a start square placed at MaxPatchSize,
            /// MaxPatchSize.
            /// </summary>
            public int DimX;
            public int DimY;

            /// <summary>
            /// Direction from this square to b in radians, with the y difference reversed so that
            /// the image's downward y axis gives an upward-positive angle. A square directly to the
            /// right gives about 0, one directly below about -pi/2, and one directly above about
            /// pi/2.
            /// </summary>
            public double Angle(Square b)
            {
                if (this.CenterX == b.CenterX &&
                    this.CenterY == b.CenterY)
                {
                    return 0d;
                }
                return Math.Atan2(this.CenterY - b.CenterY, b.CenterX - this.CenterX);
            }

            /// <summary>
            /// Orders squares by ascending Area. Search relies on this order to stop scanning once
            /// candidates become too large.
            /// </summary>
            public static int AreaComparer(Square a, Square b)
            {
                return a.Area - b.Area;
            }

            /// <summary>
            /// Shows the truncated centre and area, for example 120, 88 - 400.
            /// </summary>
            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}, {1} - {2}", (int)this.CenterX, (int)this.CenterY, this.Area);
            }
        }

        /// <summary>
        /// Looks for one of the parsed charts in img and returns a Target built from the first
        /// match, or null. diff is the per-channel colour tolerance for region growing in img. img
        /// is the image searched and orgImg is the image the returned zones are sampled from.
        /// Positions pass between the two as fractions of width and height, so the two images may
        /// differ in resolution.
        /// </summary>
        public Target Search(FloatImage img, double diff, FloatImage orgImg)
        {
            // Pixel data is interleaved as three floats per pixel (red, green, blue), row after
            // row, so pixel (x, y) starts at (y * Width + x) * 3.
            float[] imgData = img.GetData();
            float difference = (float)diff;
            int height_1 = img.Height - 1;
            int width_1 = img.Width - 1;
            // Offset of one image row in the float array, used to step to the pixel above or
            // below.
            int yStrip = img.Width * 3;
            List<Square> squareList = new List<Square>();
            // One flag per pixel, set once the pixel joins any region. Each pixel therefore
            // belongs to at most one region and never seeds another.
            bool[] searchStatus = new bool[img.Height * img.Width];

            // Rows are split into horizontal bands, taken one after another. Each band only seeds
            // regions that start inside it. The flood fill itself may go past the band, into flags
            // that the other bands share, so the bands do not run at the same time.
            int[] threadDim = ParallelHelper.GetThreadArray(img.Height);
            for (int dimI = 0; dimI < threadDim.Length; dimI++)
                {
                    int startY = threadDim[dimI];
                    // Each band runs from its start row to one row before the next band's start
                    // row. The last band ends at the bottom row.
                    int endY = dimI < threadDim.Length - 1 ? threadDim[dimI + 1] - 1 : img.Height - 1;
                    // Minimum bounding-box area for a region to count as a square; the test below
                    // requires the area to be strictly greater.
                    int minSquareArea = Tool.GetSaftInt(5);
                    Stack<Point> searchStack = new Stack<Point>();
                    for (int j = startY; j <= endY; j++)
                    {
                        int stripJ = j * img.Width;
                        for (int i = 0; i < img.Width; i++)
                        {
                            //have searched
                            int stripPosJ = stripJ + i;
                            // Pixels already taken by an earlier region are skipped. Every other
                            // pixel starts a new region, even if that region ends up holding only
                            // itself.
                            if (searchStatus[stripPosJ])
                            {
                                continue;
                            }

                            searchStack.Clear();
                            
                            // Running colour sums, running means, pixel count, bounding box and
                            // coordinate sums for the region being grown.
                            float r1 = 0, g1 = 0, b1 = 0, sr1 = 0, sg1 = 0, sb1 = 0;
                            int area = 0;
                            // The bounding box starts inverted so the first pixel sets all four
                            // limits.
                            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                            int sumX = 0, sumY = 0;

                            //DFS
                            searchStack.Push(new Point(i, j));
                            searchStatus[stripPosJ] = true;
                            while (searchStack.Count > 0)
                            {
                                Point pt = searchStack.Pop();
                                int posJ = pt.Y * img.Width + pt.X;
                                int strip = posJ * 3;
                                // The pixel was marked as searched when it was pushed.

                                minX = Math.Min(minX, pt.X);
                                minY = Math.Min(minY, pt.Y);
                                maxX = Math.Max(maxX, pt.X);
                                maxY = Math.Max(maxY, pt.Y);

                                r1 += imgData[strip];
                                g1 += imgData[strip + 1];
                                b1 += imgData[strip + 2];
                                sumX += pt.X;
                                sumY += pt.Y;
                                area++;

                                // The mean is updated after every popped pixel, so neighbours are
                                // tested against the average of the region so far rather than the
                                // seed colour. A neighbour only has to be within difference of
                                // that moving mean in each channel.
                                sr1 = r1 / area;
                                sg1 = g1 / area;
                                sb1 = b1 / area;

                                // A neighbour joins only when all three channels differ from the
                                // current mean by less than difference. A rejected neighbour stays
                                // unmarked, so it can still be reached from another pixel of the
                                // same region after the mean shifts, or seed a region of its own
                                // later.
                                if (pt.Y > 0 && !searchStatus[posJ - img.Width])
                                {
                                    int posA = strip - yStrip;
                                    if (Math.Abs(imgData[posA] - sr1) < difference &&
                                        Math.Abs(imgData[posA + 1] - sg1) < difference &&
                                        Math.Abs(imgData[posA + 2] - sb1) < difference)
                                    {
                                        searchStatus[posJ - img.Width] = true;
                                        searchStack.Push(new Point(pt.X, pt.Y - 1));
                                    }
                                }
                                // The same test for the pixel below, guarded against the last row.
                                // The left and right tests use a step of 3 floats and the first
                                // and last columns as guards.
                                if (pt.Y < height_1 && !searchStatus[posJ + img.Width])
                                {
                                    int posA = strip + yStrip;
                                    if (Math.Abs(imgData[posA] - sr1) < difference &&
                                        Math.Abs(imgData[posA + 1] - sg1) < difference &&
                                        Math.Abs(imgData[posA + 2] - sb1) < difference)
                                    {
                                        searchStatus[posJ + img.Width] = true;
                                        searchStack.Push(new Point(pt.X, pt.Y + 1));
                                    }
                                }
                                if (pt.X > 0 && !searchStatus[posJ - 1])
                                {
                                    int posA = strip - 3;
                                    if (Math.Abs(imgData[posA] - sr1) < difference &&
                                        Math.Abs(imgData[posA + 1] - sg1) < difference &&
                                        Math.Abs(imgData[posA + 2] - sb1) < difference)
                                    {
                                        searchStatus[posJ - 1] = true;
                                        searchStack.Push(new Point(pt.X - 1, pt.Y));
                                    }
                                }
                                if (pt.X < width_1 && !searchStatus[posJ + 1])
                                {
                                    int posA = strip + 3;
                                    if (Math.Abs(imgData[posA] - sr1) < difference &&
                                        Math.Abs(imgData[posA + 1] - sg1) < difference &&
                                        Math.Abs(imgData[posA + 2] - sb1) < difference)
                                    {
                                        searchStatus[posJ + 1] = true;
                                        searchStack.Push(new Point(pt.X + 1, pt.Y));
                                    }
                                }

                            }

                            //Is a square.
                            int squareHeight = maxY - minY + 1;
                            // Region size is measured by its bounding box.
                            int squareWidth = maxX - minX + 1;
                            int squareArea = squareHeight * squareWidth;
                            double ratio = (double)squareHeight / (double)squareWidth;
                            // A region counts as a patch only when all of these hold: its box does
                            // not touch the image border; its box area is above the minimum; it
                            // fills at least 40 percent of its box (box area over pixel count
                            // below 2.5); and its height over width lies between 0.65 and its
                            // reciprocal 1.538. For example, a box 20 wide and 24 high holding 400
                            // pixels has area 480, fill ratio 1.2 and aspect 1.2, so it passes. A
                            // 10 by 40 box fails the aspect test.
                            if (minX > 0 &&
                                minY > 0 &&
                                maxX < width_1 &&
                                maxY < height_1 &&
                                squareArea > minSquareArea &&
                                (double)squareArea / (double)area < 2.5 &&
                                ratio > 0.65 &&
                                ratio < 1.5384615384615385)
                            {
                                Square sq = new Square();
                                // Integer division truncates the centroid; for example, sumX 10007
                                // over 100 pixels gives 100.
                                sq.CenterX = sumX / area;
                                sq.CenterY = sumY / area;
                                sq.Width = squareWidth;
                                sq.Height = squareHeight;

                                sq.Area = squareArea;
                                // Colour is the mean over the region's pixels, not over its
                                // bounding box.
                                sq.Red = r1 / area;
                                sq.Green = g1 / area;
                                sq.Blue = b1 / area;

                                // No neighbour has been chosen yet, so any candidate within range
                                // will replace these distances.
                                sq.DownDistance = double.MaxValue;
                                sq.RightDistance = double.MaxValue;
                                sq.Flag = false;

                                squareList.Add(sq);
                            }
                        }
                    }
                }


            // Ascending area order lets the inner linking loop stop at the first square larger
            // than 125 percent of the current one.
            squareList.Sort(Square.AreaComparer);

            //find corr
            double maxDistanceFactor = Tool.GetSaftFloat(8);
            // Each square checks every other square of similar size nearby and keeps only the
            // closest one to its right and the closest one below. Left and up links arise only as
            // the other end of those choices.
            foreach (Square sq in squareList)
            {
                // Integer percent arithmetic: an area of 400 gives a window of 300 to 500, with
                // both bounds exclusive.
                int minArea = sq.Area * 75 / 100;
                int maxArea = sq.Area * 125 / 100;
                // (Width + Height) / 2 is integer division, giving an average side. For a 20 by 21
                // square it is 20, so neighbours must be more than 15 pixels away and less than 20
                // times maxDistanceFactor away. The lower limit also excludes the square itself,
                // whose distance is 0.
                double minDistance = (sq.Width + sq.Height) / 2 * 0.75;
                double maxDistance = (sq.Width + sq.Height) / 2 * maxDistanceFactor;
                // A square window of half-size maxDistance around the centre screens candidates
                // before the exact distance is computed.
                double minX = sq.CenterX - maxDistance, maxX = sq.CenterX + maxDistance;
                double minY = sq.CenterY - maxDistance, maxY = sq.CenterY + maxDistance;

                foreach (Square sq1 in squareList)
                {
                    // Since the list is sorted by area, no later square can fall within the size
                    // window.
                    if (sq1.Area > maxArea)
                    {
                        break;
                    }
                    if (sq1.Area > minArea &&
                        sq1.CenterX > minX && sq1.CenterX < maxX && sq1.CenterY > minY && sq1.CenterY < maxY)
                    {
                        double tempDis = Math.Sqrt(Math.Pow(sq.CenterX - sq1.CenterX, 2d) + Math.Pow(sq.CenterY - sq1.CenterY, 2d));

                        if (tempDis > minDistance && tempDis < maxDistance)
                        {
                            double tempX = sq.CenterX - sq1.CenterX;
                            double tempY = sq.CenterY - sq1.CenterY;
                            // The dominant axis decides the direction. A larger horizontal than
                            // vertical offset makes the pair a left-right candidate, otherwise
                            // up-down. A negative tempX means sq1 lies to the right, and a
                            // negative tempY means it lies lower in the image.
                            if (Math.Abs(tempX) > Math.Abs(tempY))
                            {
                                // A closer right neighbour replaces the current one.
                                if (tempX < 0 && sq.RightDistance > tempDis)
                                {
                                    sq.Right = sq1;
                                    sq.RightDistance = tempDis;
                                    sq.RightAngle = sq.Angle(sq.Right);
                                    // sq1 can be the right neighbour of only one square. Whichever
                                    // square pointed at it before loses its Right link and has its
                                    // distance reset, so it may take another neighbour later in
                                    // the scan.
                                    if (sq1.Left != null)
                                    {
                                        sq1.Left.Right = null;
                                        sq1.Left.RightDistance = double.MaxValue;
                                    }
                                    sq1.Left = sq;
                                }
                            }
                            else
                            {
                                // The same rule applies for the square below, with sq1.Up as the
                                // single owner of the down link.
                                if (tempY < 0 && sq.DownDistance > tempDis)
                                {
                                    sq.Down = sq1;
                                    sq.DownDistance = tempDis;
                                    sq.DownAngle = sq.Angle(sq.Down);
                                    if (sq1.Up != null)
                                    {
                                        sq1.Up.Down = null;
                                        sq1.Up.DownDistance = double.MaxValue;
                                    }
                                    sq1.Up = sq;
                                }
                            }
                        }
                    }
                }
            }

            //find patch
            List<List<Square>> corrGroupList = new List<List<Square>>(4);
            // Groups linked squares into connected sets by a breadth-first walk over all four
            // links, using the list itself as the queue. Flag marks squares already placed in a
            // group, so each square lands in exactly one group, and after this loop every square
            // in squareList is flagged.
            foreach (Square sq in squareList)
            {
                if (!sq.Flag)
                {
                    List<Square> stack = new List<Square>(24);
                    stack.Add(sq);
                    sq.Flag = true;

                    for (int i = 0; i < stack.Count; i++)
                    {
                        if (stack[i].Down != null && !stack[i].Down.Flag)
                        {
                            stack.Add(stack[i].Down);
                            stack[i].Down.Flag = true;
                        }
                        if (stack[i].Up != null && !stack[i].Up.Flag)
                        {
                            stack.Add(stack[i].Up);
                            stack[i].Up.Flag = true;
                        }
                        if (stack[i].Left != null && !stack[i].Left.Flag)
                        {
                            stack.Add(stack[i].Left);
                            stack[i].Left.Flag = true;
                        }
                        if (stack[i].Right != null && !stack[i].Right.Flag)
                        {
                            stack.Add(stack[i].Right);
                            stack[i].Right.Flag = true;
                        }
                    }
                    // Groups with fewer than 12 squares are discarded.
                    if (stack.Count >= 12)
                    {
                        corrGroupList.Add(stack);
                    }
                }
            }

            //Clean
            List<List<Square>> patchSquareList = new List<List<Square>>();
            // Divisor of the angle tolerance below: links count as aligned when within 2 pi over
            // this value, in radians.
            int angleDimension = Tool.GetSaftInt(1);
            foreach (List<Square> corrGroup in corrGroupList)
            {
                // Averages the stored link angles of the group, separately for right links and
                // down links.
                double totalAngleRight = 0.0;
                double totalAngleDown = 0.0;
                int validRightNo = 0;
                int validDownNo = 0;

                foreach (Square sq in corrGroup)
                {
                    if (sq.Right != null)
                    {
                        totalAngleRight += sq.RightAngle;
                        validRightNo++;
                    }
                    if (sq.Down != null)
                    {
                        totalAngleDown += sq.DownAngle;
                        validDownNo++;
                    }
                }
                // A group with no right links or no down links divides by zero here, giving NaN.
                // NaN makes the perpendicular test below false, so such a group is dropped.
                double averageAngleRight = totalAngleRight / validRightNo;
                double averageAngleDown = totalAngleDown / validDownNo;

                // The right and down directions of a grid should be perpendicular. For a level
                // grid the right angle is about 0 and the down angle about -pi/2, so diffAngle is
                // pi/2 and pi_2diffAngle is 0. A group whose average directions are nearly
                // parallel gives a value near pi/2 and is rejected.
                double diffAngle = Math.Abs(averageAngleRight - averageAngleDown) % (Math.PI);
                double pi_2diffAngle = Math.Abs(diffAngle - Math.PI / 2);

                // With angleDimension 36, for example, the tolerance would be 2 pi / 36, about
                // 0.17 radians or 10 degrees.
                if (pi_2diffAngle < 2 * Math.PI / angleDimension)
                {
                    foreach (Square sq1 in corrGroup)
                    {
                        // Links whose own angle strays from the group average by more than the
                        // tolerance are cut at both ends, which can split the group into pieces.
                        if (sq1.Right != null &&
                            Math.Abs(sq1.RightAngle - averageAngleRight) > 2 * Math.PI / angleDimension)
                        {
                            sq1.Right.Left = null;
                            sq1.Right = null;
                        }
                        if (sq1.Down != null &&
                            Math.Abs(sq1.DownAngle - averageAngleDown) > 2 * Math.PI / angleDimension)
                        {
                            sq1.Down.Up = null;
                            sq1.Down = null;
                        }
                        // Every member is flagged again so the component search below can clear
                        // flags as it visits.
                        sq1.Flag = true;
                    }


                    //connected
                    List<Square> maxStack = null;
                    foreach (Square sq in corrGroup)
                    {
                        // A square that is still flagged has not been reached yet and starts a new
                        // component. The walk clears flags as it pushes, so nothing is added
                        // twice.
                        if (sq.Flag)
                        {
                            List<Square> stack = new List<Square>(corrGroup.Count);
                            Stack<Square> sqStack = new Stack<Square>(corrGroup.Count);
                            sq.Flag = false;
                            sqStack.Push(sq);
                            while (sqStack.Count > 0)
                            {
                                Square sq1 = sqStack.Pop();
                                sq1.Flag = false;
                                stack.Add(sq1);
                                if (sq1.Left != null && sq1.Left.Flag)
                                {
                                    sq1.Left.Flag = false;
                                    sqStack.Push(sq1.Left);
                                }
                                if (sq1.Right != null && sq1.Right.Flag)
                                {
                                    sq1.Right.Flag = false;
                                    sqStack.Push(sq1.Right);
                                }
                                if (sq1.Up != null && sq1.Up.Flag)
                                {
                                    sq1.Up.Flag = false;
                                    sqStack.Push(sq1.Up);
                                }
                                if (sq1.Down != null && sq1.Down.Flag)
                                {
                                    sq1.Down.Flag = false;
                                    sqStack.Push(sq1.Down);
                                }
                            }
                            // Only the largest component of each group is kept; on equal sizes the
                            // first one found stays.
                            if (maxStack == null || maxStack.Count < stack.Count)
                            {
                                maxStack = stack;
                            }
                        }
                    }
                    // Every member was flagged above, so at least one component exists and
                    // maxStack is not null here.
                    patchSquareList.Add(maxStack);
                }
            }

            // Minimum share of occupied cells within the grid's bounding rectangle.
            double minFillRatio = Tool.GetSaftFloat(7);
            foreach (List<Square> corrSquareList in patchSquareList)
            {
                //Set cordinate
                int size = MaxPatchSize * 2 + 1;
                // The scratch grid has room for MaxPatchSize cells on each side of the centre, so
                // a walk from the centre can span a chart's full width in either direction.
                // Positions outside it are skipped but still walked through.
                Square[,] patchArray = new Square[size, size];
                foreach (Square sq in corrSquareList)
                {
                    // Flag marks members of this component that have not yet received grid
                    // coordinates.
                    sq.Flag = true;
                }
                // Bounding rectangle of occupied grid cells, starting at the centre cell where the
                // first square is placed.
                int minPreX = MaxPatchSize, maxPreX = MaxPatchSize, minPreY = MaxPatchSize, maxPreY = MaxPatchSize;
                Stack<Square> stack = new Stack<Square>(corrSquareList.Count);
                // The first square of the largest component becomes the centre cell; which square
                // that is depends on the order of the walk that built the component.
                corrSquareList[0].DimX = MaxPatchSize;
                corrSquareList[0].DimY = MaxPatchSize;
                corrSquareList[0].Flag = false;
                stack.Push(corrSquareList[0]);
                int validPointNo = 0;
                while (stack.Count > 0)
                {
                    Square sq = stack.Pop();
                    // Coordinates outside the scratch grid are neither stored nor counted. The
                    // walk still continues from them, so their neighbours still get positions.
                    if (sq.DimX >= 0 && sq.DimY >= 0 && sq.DimX < size && sq.DimY < size)
                    {
                        patchArray[sq.DimY, sq.DimX] = sq;
                        validPointNo++;
                        minPreX = Math.Min(minPreX, sq.DimX);
                        minPreY = Math.Min(minPreY, sq.DimY);
                        maxPreX = Math.Max(maxPreX, sq.DimX);
                        maxPreY = Math.Max(maxPreY, sq.DimY);
                    }
                    // Each link moves exactly one cell: Left and Right change DimX by one, and Up
                    // and Down change DimY by one. A square's coordinates are fixed by whichever
                    // link reaches it first.
                    if (sq.Left != null && sq.Left.Flag)
                    {
                        sq.Left.DimX = sq.DimX - 1;
                        sq.Left.DimY = sq.DimY;
                        sq.Left.Flag = false;
                        stack.Push(sq.Left);
                    }
                    if (sq.Right != null && sq.Right.Flag)
                    {
                        sq.Right.DimX = sq.DimX + 1;
                        sq.Right.DimY = sq.DimY;
                        sq.Right.Flag = false;
                        stack.Push(sq.Right);
                    }
                    if (sq.Up != null && sq.Up.Flag)
                    {
                        sq.Up.DimX = sq.DimX;
                        sq.Up.DimY = sq.DimY - 1;
                        sq.Up.Flag = false;
                        stack.Push(sq.Up);
                    }
                    if (sq.Down != null && sq.Down.Flag)
                    {
                        sq.Down.DimX = sq.DimX;
                        sq.Down.DimY = sq.DimY + 1;
                        sq.Down.Flag = false;
                        stack.Push(sq.Down);
                    }
                }

                // Fill check: 20 placed squares in a 5 by 6 rectangle give 20 / 30, about 0.67.
                // The component is skipped when that ratio falls below minFillRatio.
                int validDimY = maxPreY - minPreY + 1;
                int validDimX = maxPreX - minPreX + 1;
                if ((double)validPointNo / (double)(validDimX * validDimY) < minFillRatio)
                {
                    continue;
                }
                // Copies the occupied rectangle into a tight array indexed [row, column]; cells
                // without a square stay null.
                Square[,] cutPatchArray = new Square[validDimY, validDimX];
                for (int dimY = minPreY; dimY <= maxPreY; dimY++)
                {
                    for (int dimX = minPreX; dimX <= maxPreX; dimX++)
                    {
                        cutPatchArray[dimY - minPreY, dimX - minPreX] = patchArray[dimY, dimX];
                    }
                }

                // Up to three passes fill holes. A square created in one pass has Flag false, so
                // it is never used as an anchor in that same pass. The flagging at the start of
                // the next pass makes it available, so runs of adjacent holes can fill over
                // several passes.
                for (int retry = 0; retry < 3; retry++)
                {
                    //Interpolation
                    bool hasHole = false;
                    // Every existing square, including those added by the previous pass, is marked
                    // as a usable anchor.
                    foreach (Square sq in cutPatchArray)
                    {
                        //Have a hole.
                        if (sq == null)
                        {
                            hasHole = true;
                        }
                        else
                        {
                            sq.Flag = true;
                        }
                    }

                    //No need to interpolation.
                    if (!hasHole)
                    {
                        // A full grid ends the passes early.
                        break;
                    }

                    for (int dimY = 0; dimY < validDimY; dimY++)
                    {
                        for (int dimX = 0; dimX < validDimX; dimX++)
                        {
                            if (cutPatchArray[dimY, dimX] == null)
                            {
                                // For each hole, the nearest flagged square is looked up in each
                                // direction, plus the next flagged square beyond it, giving up to
                                // eight anchors. A value of -1 means none was found.
                                int leftLeftX = -1, leftX = -1,
                                    rightX = -1, rightRightX = -1, upY = -1, downY = -1,
                                    upUpY = -1, downDownY = -1;

                                // Only flagged squares count, so a square created earlier in this
                                // same pass is skipped over as if it were still a hole.
                                for (int i = dimX - 1; i >= 0; i--)
                                {
                                    if (cutPatchArray[dimY, i] != null &&
                                        cutPatchArray[dimY, i].Flag)
                                    {
                                        leftX = i;
                                        break;
                                    }
                                }
                                // Starting from leftX - 1 finds the square beyond the nearest one.
                                // When leftX is -1 the loop does not run and leftLeftX stays -1.
                                for (int i = leftX - 1; i >= 0; i--)
                                {
                                    if (cutPatchArray[dimY, i] != null &&
                                        cutPatchArray[dimY, i].Flag)
                                    {
                                        leftLeftX = i;
                                        break;
                                    }
                                }
                                for (int i = dimX + 1; i < validDimX; i++)
                                {
                                    if (cutPatchArray[dimY, i] != null &&
                                        cutPatchArray[dimY, i].Flag)
                                    {
                                        rightX = i;
                                        break;
                                    }
                                }
                                for (int i = rightX + 1; i < validDimX; i++)
                                {
                                    if (cutPatchArray[dimY, i] != null &&
                                        cutPatchArray[dimY, i].Flag)
                                    {
                                        rightRightX = i;
                                        break;
                                    }
                                }
                                for (int i = dimY - 1; i >= 0; i--)
                                {
                                    if (cutPatchArray[i, dimX] != null &&
                                        cutPatchArray[i, dimX].Flag)
                                    {
                                        upY = i;
                                        break;
                                    }
                                }
                                for (int i = upY - 1; i >= 0; i--)
                                {
                                    if (cutPatchArray[i, dimX] != null &&
                                        cutPatchArray[i, dimX].Flag)
                                    {
                                        upUpY = i;
                                        break;
                                    }
                                }
                                for (int i = dimY + 1; i < validDimY; i++)
                                {
                                    if (cutPatchArray[i, dimX] != null &&
                                        cutPatchArray[i, dimX].Flag)
                                    {
                                        downY = i;
                                        break;
                                    }
                                }
                                for (int i = downY + 1; i < validDimY; i++)
                                {
                                    if (cutPatchArray[i, dimX] != null &&
                                        cutPatchArray[i, dimX].Flag)
                                    {
                                        downDownY = i;
                                        break;
                                    }
                                }

                                //x find
                                int startRow = -1, endRow = -1, holePos = -1,
                                    endColumn = -1, startPos = -1, endPos = -1,
                                    startColumn = -1;
                                int minCost = int.MaxValue;

                                // Candidate anchor pairs are scored by span. Bracketing the hole
                                // costs the distance between the two anchors, while using two
                                // squares on one side costs twice the distance from the far anchor
                                // to the hole. Only a strictly lower cost replaces the current
                                // choice, so ties keep the earlier candidate. For a hole at column
                                // 3 with squares at columns 2 and 5, bracketing costs 3; a further
                                // left square at column 1 would cost (3 - 1) * 2 = 4, so
                                // bracketing wins.
                                if (leftX >= 0 && rightX >= 0)
                                {
                                    int cost = rightX - leftX;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = leftX;
                                        startRow = dimY;
                                        endColumn = rightX;
                                        endRow = dimY;

                                        startPos = leftX;
                                        endPos = rightX;
                                        holePos = dimX;
                                    }
                                }

                                if (leftLeftX >= 0 && leftX >= 0)
                                {
                                    int cost = (dimX - leftLeftX) * 2;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = leftLeftX;
                                        startRow = dimY;
                                        endColumn = leftX;
                                        endRow = dimY;

                                        startPos = leftLeftX;
                                        endPos = leftX;
                                        holePos = dimX;
                                    }
                                }

                                if (rightX >= 0 && rightRightX >= 0)
                                {
                                    int cost = (rightRightX - dimX) * 2;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = rightX;
                                        startRow = dimY;
                                        endColumn = rightRightX;
                                        endRow = dimY;

                                        startPos = rightX;
                                        endPos = rightRightX;
                                        holePos = dimX;
                                    }
                                }

                                //y find
                                if (upY >= 0 && downY >= 0)
                                {
                                    // Vertical candidates use the same costs along the column and
                                    // compete with the horizontal ones for the single lowest cost.
                                    int cost = downY - upY;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = dimX;
                                        startRow = upY;
                                        endColumn = dimX;
                                        endRow = downY;

                                        startPos = upY;
                                        endPos = downY;
                                        holePos = dimY;
                                    }
                                }
                                if (upUpY >= 0 && upY >= 0)
                                {
                                    int cost = (dimY - upUpY) * 2;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = dimX;
                                        startRow = upUpY;
                                        endColumn = dimX;
                                        endRow = upY;

                                        startPos = upUpY;
                                        endPos = upY;
                                        holePos = dimY;
                                    }
                                }

                                if (downY >= 0 && downDownY >= 0)
                                {
                                    int cost = (downDownY - dimY) * 2;
                                    if (minCost > cost)
                                    {
                                        minCost = cost;
                                        startColumn = dimX;
                                        startRow = downY;
                                        endColumn = dimX;
                                        endRow = downDownY;

                                        startPos = downY;
                                        endPos = downDownY;
                                        holePos = dimY;
                                    }
                                }

                                //array
                                if (holePos >= 0)
                                {
                                    //middle.
                                    double tempCenterX = Tool.GetRangeValue(startPos, endPos, holePos,
                                        cutPatchArray[startRow, startColumn].CenterX,
                                        cutPatchArray[endRow, endColumn].CenterX);
                                    // Centre, width and height of the new square are each obtained
                                    // from Tool.GetRangeValue, given the two anchor positions, the
                                    // hole position and the two anchors' values. The centre X
                                    // above is found the same way.
                                    double tempCenterY = Tool.GetRangeValue(startPos, endPos, holePos,
                                        cutPatchArray[startRow, startColumn].CenterY,
                                        cutPatchArray[endRow, endColumn].CenterY);
                                    // Width and height are truncated to whole pixels.
                                    int width = (int)Tool.GetRangeValue(startPos, endPos, holePos,
                                        cutPatchArray[startRow, startColumn].Width,
                                        cutPatchArray[endRow, endColumn].Width);
                                    int height = (int)Tool.GetRangeValue(startPos, endPos, holePos,
                                        cutPatchArray[startRow, startColumn].Height,
                                        cutPatchArray[endRow, endColumn].Height);

                                    // Colour is sampled from a box reaching a third of the width
                                    // and height each way from the centre, two thirds of the
                                    // estimated size in total. For example, a 30 by 30 estimate
                                    // samples from the centre minus 10 to the centre plus 10.
                                    int boundX = width / 3;
                                    int boundY = height / 3;
                                    int leftBound = (int)tempCenterX - boundX;
                                    int rightBound = (int)tempCenterX + boundX;
                                    int upBound = (int)tempCenterY - boundY;
                                    int downBound = (int)tempCenterY + boundY;

                                    // The hole stays null when that box leaves the searched image
                                    // or has no extent. This happens, for example, when width or
                                    // height is below 3, because the third then truncates to 0.
                                    if (leftBound >= 0 && rightBound < img.Width &&
                                        upBound >= 0 && downBound < img.Height &&
                                        leftBound < rightBound && upBound < downBound)
                                    {
                                        cutPatchArray[dimY, dimX] = new Square();
                                        cutPatchArray[dimY, dimX].CenterX = tempCenterX;
                                        cutPatchArray[dimY, dimX].CenterY = tempCenterY;
                                        cutPatchArray[dimY, dimX].Width = width;
                                        cutPatchArray[dimY, dimX].Height = height;
                                        // False keeps this estimate from acting as an anchor until
                                        // the next pass.
                                        cutPatchArray[dimY, dimX].Flag = false;
                                        // The new square's colour is read from img over the box,
                                        // the same image the detected squares' colours come from.
                                        RawRgb avgRGB = img.GetRangePixel(
                                            leftBound, upBound, rightBound, downBound);
                                        cutPatchArray[dimY, dimX].Red = avgRGB.RC;
                                        cutPatchArray[dimY, dimX].Green = avgRGB.GC;
                                        cutPatchArray[dimY, dimX].Blue = avgRGB.BC;
                                    }
                                }
                            }
                        }
                    }
                }

                //Construct other array.
                Square[,] arrayX = new Square[validDimX, validDimY];
                // arrayX and arrayY swap the grid's dimensions. Together with arrayXY they hold
                // the grid turned a quarter turn each way and a half turn, so a chart can be found
                // in any of four right-angle orientations.
                Square[,] arrayY = new Square[validDimX, validDimY];
                Square[,] arrayXY = new Square[validDimY, validDimX];
                for (int dimY = 0; dimY < validDimY; dimY++)
                {
                    for (int dimX = 0; dimX < validDimX; dimX++)
                    {
                        // For a grid of 2 rows by 3 columns, cell (0,0) goes to arrayX[2,0],
                        // arrayY[0,1] and arrayXY[1,2].
                        arrayX[validDimX - 1 - dimX, dimY] = cutPatchArray[dimY, dimX];
                        arrayY[dimX, validDimY - 1 - dimY] = cutPatchArray[dimY, dimX];
                        arrayXY[validDimY - 1 - dimY, validDimX - 1 - dimX] = cutPatchArray[dimY, dimX];
                    }
                }

                //Compare with every known charts.
                List<Square[,]> cutPatchArrayList = new List<Square[,]>(4);
                // Orientations are tried in this order, unrotated first, and the first accepted
                // placement wins.
                cutPatchArrayList.Add(cutPatchArray);
                cutPatchArrayList.Add(arrayX);
                cutPatchArrayList.Add(arrayY);
                cutPatchArrayList.Add(arrayXY);

                // Charts are tried in file order. For each chart, every chart-sized window of
                // every orientation is tested, with top-left windows first.
                for (int chartIndex = 0; chartIndex < ChartList.Count; chartIndex++)
                {
                    Chart chart = ChartList[chartIndex];
                    PatchRelation[,] patchRelations = patchRelationList[chartIndex];
                    foreach (Square[,] squareArray in cutPatchArrayList)
                    {
                        int arrayRow = squareArray.GetLength(0), arrayColumn = squareArray.GetLength(1);
                        // A window fits only when the grid is at least as large as the chart in
                        // both directions; otherwise the loop bound is negative and nothing is
                        // tested.
                        for (int arrayRowIndex = 0; arrayRowIndex <= arrayRow - chart.Row; arrayRowIndex++)
                        {
                            for (int arrayColumnIndex = 0; arrayColumnIndex <= arrayColumn - chart.Column; arrayColumnIndex++)
                            {
                                bool hasNull = false;
                                for (int checkRow = arrayRowIndex; checkRow < arrayRowIndex + chart.Row; checkRow++)
                                {
                                    for (int checkColumn = arrayColumnIndex; checkColumn < arrayColumnIndex + chart.Column; checkColumn++)
                                    {
                                        // A window with any empty cell is skipped entirely. The
                                        // scan does not stop at the first null, but the result is
                                        // the same.
                                        hasNull = squareArray[checkRow, checkColumn] == null ? true : hasNull;
                                    }
                                }

                                if (!hasNull)
                                {
                                    // validmatch counts the constraints the chart defines within
                                    // this window, and match counts those the detected colours
                                    // satisfy. A constraint is satisfied when the sign of this
                                    // square's channel minus its neighbour's equals the stored
                                    // relation.
                                    int validmatch = 0;
                                    int match = 0;
                                    for (int checkRow = arrayRowIndex; checkRow < arrayRowIndex + chart.Row; checkRow++)
                                    {
                                        for (int checkColumn = arrayColumnIndex; checkColumn < arrayColumnIndex + chart.Column; checkColumn++)
                                        {
                                            Square curSquare = squareArray[checkRow, checkColumn];
                                            PatchRelation curRelation = patchRelations[
                                                checkRow - arrayRowIndex, checkColumn - arrayColumnIndex];
                                            if (curRelation.upR != 0)
                                            {
                                                validmatch++;
                                                // Relations are indexed relative to the window,
                                                // while squares are indexed in the whole array. A
                                                // nonzero up or left relation exists only where the
                                                // chart has a patch above or to the left, so the
                                                // neighbour read here lies inside the window.
                                                match += (checkRow > 0 && curRelation.upR ==
                                                    Math.Sign(curSquare.Red -
                                                    squareArray[checkRow - 1, checkColumn].Red)) ? 1 : 0;
                                            }
                                            if (curRelation.upG != 0)
                                            {
                                                validmatch++;
                                                match += (checkRow > 0 && curRelation.upG ==
                                                    Math.Sign(curSquare.Green -
                                                    squareArray[checkRow - 1, checkColumn].Green)) ? 1 : 0;
                                            }
                                            if (curRelation.upB != 0)
                                            {
                                                validmatch++;
                                                match += (checkRow > 0 && curRelation.upB ==
                                                    Math.Sign(curSquare.Blue -
                                                    squareArray[checkRow - 1, checkColumn].Blue)) ? 1 : 0;
                                            }
                                            if (curRelation.leftR != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn > 0 && curRelation.leftR == 
                                                    Math.Sign(curSquare.Red - 
                                                    squareArray[checkRow, checkColumn - 1].Red)) ? 1 : 0;
                                            }
                                            if (curRelation.leftG != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn > 0 && curRelation.leftG == 
                                                    Math.Sign(curSquare.Green - 
                                                    squareArray[checkRow, checkColumn - 1].Green)) ? 1 : 0;
                                            }
                                            if (curRelation.leftB != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn > 0 && curRelation.leftB == 
                                                    Math.Sign(curSquare.Blue - 
                                                    squareArray[checkRow, checkColumn - 1].Blue)) ? 1 : 0;
                                            }
                                            // A nonzero down or right relation exists only where
                                            // the chart has a patch below or to the right, so
                                            // checkRow + 1 and checkColumn + 1 stay inside the
                                            // window.
                                            if (curRelation.downR != 0)
                                            {
                                                validmatch++;
                                                match += (checkRow < height_1 && curRelation.downR == 
                                                    Math.Sign(curSquare.Red - 
                                                    squareArray[checkRow + 1, checkColumn].Red)) ? 1 : 0;
                                            }
                                            if (curRelation.downG != 0)
                                            {
                                                validmatch++;
                                                match += (checkRow < height_1 && curRelation.downG == 
                                                    Math.Sign(curSquare.Green - 
                                                    squareArray[checkRow + 1, checkColumn].Green)) ? 1 : 0;
                                            }
                                            if (curRelation.downB != 0)
                                            {
                                                validmatch++;
                                                match += (checkRow < height_1 && curRelation.downB == 
                                                    Math.Sign(curSquare.Blue - 
                                                    squareArray[checkRow + 1, checkColumn].Blue)) ? 1 : 0;
                                            }
                                            if (curRelation.rightR != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn < width_1 && curRelation.rightR == 
                                                    Math.Sign(curSquare.Red - 
                                                    squareArray[checkRow, checkColumn + 1].Red)) ? 1 : 0;
                                            }
                                            if (curRelation.rightG != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn < width_1 && curRelation.rightG == 
                                                    Math.Sign(curSquare.Green - 
                                                    squareArray[checkRow, checkColumn + 1].Green)) ? 1 : 0;
                                            }
                                            if (curRelation.rightB != 0)
                                            {
                                                validmatch++;
                                                match += (checkColumn < width_1 && curRelation.rightB ==
                                                    Math.Sign(curSquare.Blue -
                                                    squareArray[checkRow, checkColumn + 1].Blue)) ? 1 : 0;
                                            }
                                        }
                                    }

                                    // More than three quarters of the constraints must hold: with
                                    // 40 constraints, 31 matches are needed and 30 is not enough.
                                    // A window with no constraints at all gives 0 > 0 and is never
                                    // accepted.
                                    if (match > validmatch * 0.75)
                                    {
                                        // Zones are filled in chart order, so zone [row, column]
                                        // takes the square at the same position in the oriented
                                        // grid's window.
                                        Target target = new Target(chart);
                                        Zone[,] zones = target.GetZones();
                                        for (int row = 0; row < chart.Row; row++)
                                        {
                                            for (int column = 0; column < chart.Column; column++)
                                            {
                                                // The window's offset maps chart cell [row, column]
                                                // back into the oriented grid.
                                                Square curSquare = squareArray[row + arrayRowIndex, column + arrayColumnIndex];
                                                // Centre and size are turned into fractions of the
                                                // searched image so they can be carried over to
                                                // orgImg whatever its resolution, and they are
                                                // stored in the Zone in that form.
                                                double preX = curSquare.CenterX / (double)img.Width;
                                                double preY = curSquare.CenterY / (double)img.Height;
                                                double width = curSquare.Width / (double)img.Width;
                                                double height = curSquare.Height / (double)img.Height;
                                                // Box edges are the centre plus or minus half the
                                                // size, still as fractions.
                                                double preX1 = preX - width / 2;
                                                double preX2 = preX + width / 2;
                                                double preY1 = preY - height / 2;
                                                double preY2 = preY + height / 2;
                                                // Fractions are scaled to orgImg pixels and clamped
                                                // to its edges. For a centre at 0.5 with width 0.1
                                                // in an orgImg 1000 pixels wide, x1 is 450 and x2 is
                                                // 550.
                                                int x1 = Math.Max(0, Math.Min(orgImg.Width - 1, (int)Math.Round(preX1 * orgImg.Width)));
                                                int x2 = Math.Max(0, Math.Min(orgImg.Width - 1, (int)Math.Round(preX2 * orgImg.Width)));
                                                int y1 = Math.Max(0, Math.Min(orgImg.Height - 1, (int)Math.Round(preY1 * orgImg.Height)));
                                                int y2 = Math.Max(0, Math.Min(orgImg.Height - 1, (int)Math.Round(preY2 * orgImg.Height)));
                                                // The zone colour comes from orgImg over the full
                                                // patch box, whereas hole estimates read from img
                                                // over two thirds of their size.
                                                RawRgb rawRGB = orgImg.GetRangePixel(x1, y1, x2, y2);
                                                zones[row, column] = new Zone(preX, preY, width, height, rawRGB);
                                            }
                                        }
                                        // MakeCorr is called only after every zone of the target
                                        // has been assigned.
                                        target.MakeCorr();
                                        // The search stops at the first accepted window; later
                                        // groups, charts and orientations are not examined.
                                        return target;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no group passes every stage or no window matches well enough.
            return null;
        }
    }
}
