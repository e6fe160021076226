/*
 * Writes one sweep's calibration results into a new worksheet of caldata.xlsx in the user's
 * documents folder, reusing the file when it exists. Plot writes a timestamp row, then header
 * columns from row 2 and data columns from row 11. It passes a (row, column) cursor by ref, so
 * each helper starts in the column where the previous one stopped. Data columns are written twice,
 * first as formatted text and then as raw numbers further down. The Difference column gets summary
 * rows and colouring against the sweep's error margin.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static TestRig2.SweepTests.Sweeper;

namespace TestRig2.SweepTests
{
    internal class PlotToExcel
    {
        enum PlotParts
        {
            HeaderText,
            HeaderInput,
            HeaderInputWithFrequency,
            HeaderOutput,

            BodyInput,
            BodyInputWithFrequency,
            BodyOutput
        }

        public static void Plot(SweepParams sweep, List<CalValues> calValues, LinearAlgebra.Linear mainTF, LinearAlgebra.Linear secondaryTF, LinearAlgebra.Linear tertiaryTF, decimal maxBanana, DateTime timestamp)
        {
            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string calDataPath = folderPath + "\\caldata.xlsx";
            using XLWorkbook workbook = File.Exists(calDataPath) ? new XLWorkbook(calDataPath) : new XLWorkbook();
            // The sheet is named after the sheet count before it is added and goes in at position
            // 1, so the newest run is the first tab; a file with 3 sheets gets a new sheet named
            // "3".
            IXLWorksheet ws = workbook.Worksheets.Add(workbook.Worksheets.Count.ToString(), 1);
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.Range(1, 1, 1, 3).Merge().Value = timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);

            var pos = (2, 1);
            // Each header call fills one column downward from row 2, putting labels in A, input
            // settings with the main fit in B, frequency in C and output settings in D.
            PlotHeader(ws, PlotParts.HeaderText, ref pos, sweep);
            PlotHeader(ws, PlotParts.HeaderInput, ref pos, sweep, mainTF);
            PlotHeader(ws, PlotParts.HeaderInputWithFrequency, ref pos, sweep);
            PlotHeader(ws, PlotParts.HeaderOutput, ref pos, sweep);

            pos = (11, 1);
            // The body calls share the cursor, so the input column lands in A and the output,
            // expected and difference columns follow in B to D.
            PlotBody(ws, PlotParts.BodyInput, calValues, maxBanana, ref pos, sweep.ErrorMargin);
            PlotBody(ws, PlotParts.BodyOutput, calValues, maxBanana, ref pos, sweep.ErrorMargin);
            ws.Columns().AdjustToContents();
            ws.TabActive = true;
            // Saving overwrites caldata.xlsx in the documents folder; if the file is open
            // elsewhere the save throws, and the workbook is still disposed.
            workbook.SaveAs(calDataPath);            
        }
        private static void PlotHeader(IXLWorksheet sheet, PlotParts parts, ref (int row, int colunm) pos, SweepParams sweep, LinearAlgebra.Linear? scaleOffset = null)
        {
            var input = sweep.Input;
            var output = sweep.Output;

            // Label rows line up with the value rows of the other header columns; the fit cells
            // become empty strings when no fit is passed, as for the output column.
            List<string> plotHeaderText = parts switch
            {
                PlotParts.HeaderText => ["Sweep Settings", "Signal Type", "Start", "End", "Scale", "Offset", "R Squared"],
                PlotParts.HeaderInput => ["Input", input.SignalType.ToString(), input.StartValue.ToString(), input.EndValue.ToString(), scaleOffset?.Slope.ToString() ?? "", scaleOffset?.Intercept.ToString() ?? "", scaleOffset?.R.ToString() ?? ""],
                PlotParts.HeaderInputWithFrequency => ["Frequency","", input.Frequency.ToString()],
                PlotParts.HeaderOutput => ["Output", output.SignalType.ToString(), output.StartValue.ToString(), output.EndValue.ToString(), scaleOffset?.Slope.ToString() ?? "", scaleOffset?.Intercept.ToString() ?? "", scaleOffset?.R.ToString() ?? ""],
                _ => throw new NotImplementedException(),
            };

            // A flat list is inserted one item per row going down, and only the first cell, the
            // row label, is made bold.
            sheet.Cell(pos.row, pos.colunm).InsertData(plotHeaderText);
            sheet.Cell(pos.row, pos.colunm).Style.Font.Bold = true;
            sheet.Range(pos.row, pos.colunm, pos.row + (plotHeaderText.Count - 1), pos.colunm).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            sheet.Range(pos.row, pos.colunm, pos.row + (plotHeaderText.Count - 1), pos.colunm).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            pos.colunm++;
        }

        /// <summary>
        /// Fill colours for ColorCells, from beyond the margin (red) through near it (yellow) to
        /// well inside it (light green).
        /// </summary>
        static readonly XLColor colorClose = XLColor.Yellow, colorError = XLColor.Red, colorOK = XLColor.Green, colorGreat = XLColor.LightGreen;
        static void PlotBody(IXLWorksheet sheet, PlotParts parts, List<CalValues> data, decimal maxBanana, ref (int row, int colunm) pos, decimal errorMargin)
        {
            List<(string Header, List<decimal> Data)> plotText = parts switch
            {
                PlotParts.BodyInput => [("Input Value", data.Select(x => x.InputVal).ToList())],
                PlotParts.BodyInputWithFrequency => [("Frequency", data.Select(x => x.Frequency).ToList())],
                PlotParts.BodyOutput => [("Output", data.Select(x => x.OutputVal).ToList()),
                                        ("Expected", data.Select(x => x.OutputExpected).ToList()),
                                        ("Difference", data.Select(x => x.OutputDifference).ToList())],
                _ => throw new NotImplementedException(),
            };
            // The first pass writes formatted text from the cursor row and the second writes raw
            // decimals below it; both cover the same columns, so only the second's return moves
            // the cursor.
            PlotColumn(sheet, parts, pos, errorMargin, maxBanana, plotText, true);
            pos.colunm = PlotColumn(sheet, parts, pos, errorMargin, maxBanana, plotText, false);
        }
        private static int PlotColumn(IXLWorksheet sheet, PlotParts parts, (int row, int colunm) pos, decimal errorMargin, decimal maxBanana,
                                                    List<(string Header, List<decimal> Data)> plotText, bool encoded)
        {
            var col = pos.colunm;
            foreach (var (Header, Data) in plotText)
            {
                // With row 11 and 10 points, the text block has its header at 11, data at 12 to 21
                // and Difference summaries at 22 to 24; row 25 stays blank and the raw header goes
                // at 26.
                var r = encoded ? 0 : Data.Count + 5;
                int startRow = pos.row + r, colunm = col;
                int endRow = startRow + Data.Count;
                sheet.Range(startRow, colunm, endRow, colunm).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                sheet.Cell(startRow, colunm).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                sheet.Cell(startRow, colunm).Value = Header;
                sheet.Cell(startRow, colunm).Style.Font.Bold = true;
                var cell = sheet.Cell(startRow + 1, colunm);
                if (encoded)
                {
                    cell.InsertData(EncodeValues(Data, 4));
                }
                else
                {
                    cell.InsertData(Data);                    
                }
                // Three summary rows go below the Difference data: the mean, the signed maximum
                // (not the largest absolute value) and maxBanana; Average and Max throw
                // InvalidOperationException on an empty list.
                if (Header == "Difference")
                {
                    sheet.Cell(endRow + 1, colunm).Value = ToEngineeringNotation(Data.Average(), 4);
                    sheet.Cell(endRow + 2, colunm).Value = ToEngineeringNotation(Data.Max(), 4);
                    sheet.Cell(endRow + 3, colunm).Value = ToEngineeringNotation(maxBanana, 4);

                    if (parts == PlotParts.BodyOutput)
                    {
                        ColorCells(sheet, startRow + 1, colunm, Data, (double)errorMargin);
                    }
                }
                col++;
            }
            return col;
        }
        /// <summary>
        /// Walks down one cell per value and takes the first band matching the absolute value: with
        /// margin 0.01, 0.02 is red, 0.0005 light green, 0.003 green and 0.007 yellow, and exactly
        /// 0.01 is yellow. Empty cells are skipped but still use up a value.
        /// </summary>
        private static void ColorCells(IXLWorksheet sheet, int row, int colunm, List<decimal> data, double errorMargin)
        {
            var doubleData = data.Select(x => (double)x).ToList();
            foreach (var value in doubleData)
            {
                var cell = sheet.Cell(row++, colunm);
                if (cell.IsEmpty())
                    continue;
                if (Math.Abs(value) > errorMargin)
                {
                    cell.Style.Fill.BackgroundColor = colorError;
                    continue;
                }
                if (Math.Abs(value) < errorMargin / 10)
                {
                    cell.Style.Fill.BackgroundColor = colorGreat;
                    continue;
                }
                if (Math.Abs(value) < errorMargin / 2)
                {
                    cell.Style.Fill.BackgroundColor = colorOK;
                    continue;
                }
                cell.Style.Fill.BackgroundColor = colorClose;
            }
        }
        /// <summary>
        /// Whole numbers print as plain integers only when every value is whole, and an empty list
        /// counts as whole; a decimal outside the int range makes the cast throw OverflowException.
        /// </summary>
        private static List<string> EncodeValues(List<decimal> values, int digits)
        {
            if (values.All(x => (int)x == x))
                return [.. values.Select(x => ((int)Math.Round(x)).ToString("D"))];
            return [.. values.Select(x => ToEngineeringNotation(x, digits))];
        }

        /// <summary>
        /// Scales by powers of 1000 from the base-10 order of the magnitude and keeps the sign:
        /// 12345 has order 4 and gives 12.3450k, and 0.00234 has order -3 and gives 2.3400m. Values
        /// between 0 and 1 always get a prefix, so 0.5 gives 500.0000m. Zero takes the last arm and
        /// gives 0.0000, and the current culture sets the decimal separator.
        /// </summary>
        private static string ToEngineeringNotation(decimal value, int digits)
        {            
            var exponent = Math.Log10((double)Math.Abs(value));
            var format = "F" + digits;
            var magnitude = Math.Abs(value);
            var order = (int)Math.Floor(exponent);
            var (scale, suffix) = magnitude switch
            { 
               >= 1m => order switch
               {
                   < 3 => (1e0, ""),
                   < 6 => (1e-3, "k"),
                   < 9 => (1e-6, "M"),
                   < 12 => (1e-9, "G"),
                   < 15 => (1e-12, "T"),
                   < 18 => (1e-15, "P"),
                   < 21 => (1e-18, "E"),
                   < 24 => (1e-21, "Z"),
                   _ => (1e-24, "Y")
               },
                > 0m => order switch
                {
                    >= -3 => (1e3, "m"),
                    >= -6 => (1e6, "μ"),
                    >= -9 => (1e9, "n"),
                    >= -12 => (1e12, "p"),
                    >= -15 => (1e15, "f"),
                    >= -18 => (1e18, "a"),
                    >= -21 => (1e21, "z"),
                    _ => (1e24, "y")
                },
                _ => (1e0, "")
            };
            return ((double)value * scale).ToString(format) + suffix;
        }
    }
}
