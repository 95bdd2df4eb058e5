/*
 * Converts between Excel workbooks and XML using NPOI. ExcelImport flattens every sheet of a .xls
 * or .xlsx file into an XML document of comma-joined rows. The three ExcelDataInfo classes go the
 * other way. Each reads a layout file stored beside the running assembly: an ExcelInfo root with
 * Path and ProjectName, a head element of column names and widths, and a data element of rows.
 * From it they write a styled sheet with an optional title row, a header row, text cells and
 * embedded pictures. They return true on every path that finishes, and errors from file, XML or
 * NPOI calls propagate as exceptions.
 */
using System.Collections.Generic;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using System.IO;
using System.Text;
using System.Xml;
using System;
using System.Reflection;
using NPOI.SS.Util;

namespace NPOI
{
    /// <summary>
    /// Parsed settings of a head element: title text with its row and font heights in points, plus
    /// column names and widths. HeadList and ColWidthList are parallel lists. The writers read
    /// ColWidthList[i] for each HeadList index i, so both lists must grow together, as the parsing
    /// loops do.
    /// </summary>
    class ExcelHeadInfo
    {
        public ExcelHeadInfo()
        {
            // Both lists start empty, so parsing code can add to them straight away without null
            // checks.
            HeadList = new List<string>();
            ColWidthList = new List<int>();
        }
        public string Title { get; set; }
        public int TitleHeight { get; set; }
        public int TitleFontHeight { get; set; }
        public List<string> HeadList { get; set; }
        public List<int> ColWidthList { get; set; }
    }
    class SimRowInfo 
    {
        protected float m_fHeight;
        public float Height { get; set; }
        protected List<string> m_cellList;
        public SimRowInfo()
        {

        }
    }
    /// <summary>
    /// Dumps every sheet of an existing workbook to an XML file, writing one row element for each
    /// sheet row that has text.
    /// </summary>
    class ExcelImport
    {
        public ExcelImport()
        {

        }
        //导出Excel数据信息
        public bool ReadFromExcelFile(string excelpath, string outpath)
        {
            NPOI.SS.UserModel.IWorkbook workbook = null;
            // Only a ".xls" extension, in any letter case, selects the binary HSSF reader. Every
            // other extension, including none, is opened as OOXML with XSSF.
            string FileExt = Path.GetExtension(excelpath);
            FileStream fs = File.OpenRead(excelpath);
            if (FileExt.Equals(".xls", StringComparison.OrdinalIgnoreCase))
            {
                workbook = new NPOI.HSSF.UserModel.HSSFWorkbook(fs);
            }
            else
            {
                workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fs);
            }
            // The workbook constructor has already read the file, so the stream is closed before
            // any sheet is touched.
            fs.Close();

            XmlDocument doc = new XmlDocument();
            // Save to a path writes the file in the encoding the declaration names, here "Unicode"
            // (UTF-16).
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "Unicode", null);
            XmlElement rootElem = doc.CreateElement("Excel");
            doc.AppendChild(rootElem);
            // The declaration is inserted before the root so that it comes first in the saved
            // document, as XML requires.
            doc.InsertBefore(xmldecl, rootElem);


            int count = workbook.NumberOfSheets;
            // Each sheet becomes a table element under the root, named after the sheet and kept in
            // the workbook's sheet order.
            for (int j = 0; j < count; j++)
            {
                NPOI.SS.UserModel.ISheet isheet = workbook.GetSheetAt(j);
                XmlElement newElem = doc.CreateElement("table");
                rootElem.AppendChild(newElem);
                newElem.SetAttribute("name", workbook.GetSheetName(j));
                IRow row = isheet.GetRow(0);

                // LastRowNum is the zero-based index of the last row, so the bound is inclusive.
                // Rows that were never created come back null from GetRow and produce no element.
                for (int i = 0; i <= isheet.LastRowNum; i++)
                {


                    StringBuilder rowBuilder = new StringBuilder(100);
                    row = isheet.GetRow(i);
                    if (row != null)
                    {
                        // Every column up to the row's last cell is written, a missing cell as an
                        // empty value, so later values keep their column positions.
                        int celllength = row.LastCellNum;
                        for (int c = 0; c < celllength; c++)
                        {
                            // Convert.ToString gives an empty string for a null cell and otherwise
                            // the cell's own string form. Example: cells "x", missing, "5" are
                            // joined as "x,,5".
                            string cell = Convert.ToString(row.GetCell(c));
                            rowBuilder.Append(cell);

                            // A comma follows every column but the last one.
                            if (c != celllength - 1)
                            {
                                rowBuilder.Append(@",");
                            }
                        }
                    }

                    // A row whose joined text is empty is left out; this covers a null row and a
                    // row with a single empty cell. A row of two or more empty cells still yields
                    // commas and is kept: LastCellNum 3 with no values gives ",,".
                    string rowArrayStr = rowBuilder.ToString();
                    if (rowArrayStr.Length > 0)
                    {
                        XmlElement rowElem = doc.CreateElement("row");
                        newElem.AppendChild(rowElem);
                        rowElem.SetAttribute("data", rowArrayStr);
                    }

                }
            }
            // Save overwrites outpath. The method returns true whenever it reaches this point.
            doc.Save(outpath);
            return true;
        }
    }
    /// <summary>
    /// Builds a new .xls workbook from DataInfo.xml: one laid-out data sheet followed by three
    /// empty sheets.
    /// </summary>
    class ExcelDataInfo
    {
        protected ExcelHeadInfo m_ExcelHeadInfo;
        protected List<SimRowInfo> m_SimRowInfo;

       
        public ExcelDataInfo()
        {
            m_ExcelHeadInfo = new ExcelHeadInfo();
            m_SimRowInfo = new List<SimRowInfo>();
        }
        public bool DoAnalyse()
        {
            // The layout file must be DataInfo.xml in the directory of the executing assembly.
            // With XmlResolver set to null, Load resolves no external resources such as DTDs.
            string xFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DataInfo.xml";
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(xFileName);
            // SelectSingleNode("ExcelInfo") matches only a root element of that name. Any other
            // root leaves excelElement null, and the next line then throws.
            XmlElement excelElement = xDoc.SelectSingleNode("ExcelInfo") as XmlElement;
            // Path is where the workbook is written, always in .xls format whatever its extension.
            // ProjectName fills the left page header.
            string xMLExcelName = excelElement.GetAttribute("Path");
            string projectName = excelElement.GetAttribute("ProjectName");
            
            // The head element must be the first child node of ExcelInfo and the data element the
            // second. A comment or other non-element in either place makes the cast return null.
            XmlElement headElement = excelElement.ChildNodes.Item(0) as XmlElement;
            m_ExcelHeadInfo.Title = headElement.GetAttribute("Title");
            string xtitleHeight = headElement.GetAttribute("TitleHeight");
            int titleHeight = 0;
            // TryParse leaves 0 when the value is missing or not a number. An absent TitleHeight,
            // TitleFontHeight, HeadHeight or HeadFontHeight therefore becomes a zero row or font
            // height.
            int.TryParse(xtitleHeight, out titleHeight);
            m_ExcelHeadInfo.TitleHeight = titleHeight;
            string xtitleFontHeight = headElement.GetAttribute("TitleFontHeight");
            int titleFontHeight = 0;
            int.TryParse(xtitleFontHeight, out titleFontHeight);
            m_ExcelHeadInfo.TitleFontHeight = titleFontHeight;
            string xHeadHeight = headElement.GetAttribute("HeadHeight");
            int headHeight = 0;
            int.TryParse(xHeadHeight, out headHeight);
            string xHeadFontHeight = headElement.GetAttribute("HeadFontHeight");
            int headFontHeight = 0;
            int.TryParse(xHeadFontHeight, out headFontHeight);
            string sheetName = headElement.GetAttribute("Sheet");
            // GetAttribute returns an empty string for a missing attribute, so both a missing and
            // an empty Sheet attribute fall back to the default sheet name.
            if (sheetName == "")
            {
                sheetName = "导出成果";
            }

            // Each child of the head element is one column, in document order. Name gives the
            // header text and Width the width in characters. Every child must be an element,
            // because the loop variable's cast fails on any other node.
            foreach (XmlElement createHeadElement in headElement.ChildNodes)
            {
                string name = createHeadElement.GetAttribute("Name");
                string sWidth = createHeadElement.GetAttribute("Width");
                int width = 20;
                // TryParse sets width to 0 on failure, so the default of 20 has to be assigned
                // again here; the initializer alone would not survive.
                if (!int.TryParse(sWidth, out width)) width = 20;
                m_ExcelHeadInfo.HeadList.Add(name);
                m_ExcelHeadInfo.ColWidthList.Add(width);
            }
            // The data sheet is created first and so gets index 0, which the print-area call below
            // relies on. The three empty sheets come after it.
            HSSFWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(sheetName);
            workbook.CreateSheet("Sheet1");
            workbook.CreateSheet("Sheet2");
            workbook.CreateSheet("Sheet3");
            // These are Excel header codes. &23 sets the font size of the title text, and &N and
            // &P insert the total page count and the current page number. The leading newlines
            // push the left and right parts down one line.
            sheet.Header.Center = String.Format("&23{0}", m_ExcelHeadInfo.Title);
            sheet.Header.Right = "\n共&N页  第&P页";
            sheet.Header.Left = string.Format("\n工程名称:{0}", projectName);
            // rowline is the index of the next row to write. It moves past the title row and the
            // header row only when each is written, so data starts at row 0, 1 or 2.
            int rowline = 0;
            if (m_ExcelHeadInfo.Title.Length > 0)
            {
                IRow row = sheet.CreateRow(rowline);
                // Heights are given in points in the XML and stored in twentieths of a point,
                // hence the ×20: a TitleHeight of 30 becomes 600. A product above short.MaxValue,
                // from any height over 1638, wraps on the cast.
                row.Height = (short)(m_ExcelHeadInfo.TitleHeight * 20);
                ICellStyle cellTitleStyle = workbook.CreateCellStyle();
                cellTitleStyle.Alignment = HorizontalAlignment.Center;
                cellTitleStyle.VerticalAlignment = VerticalAlignment.Center;

                IFont fontTitle = workbook.CreateFont();
                fontTitle.FontName = "宋体";
                fontTitle.Boldweight = short.MaxValue;
                fontTitle.FontHeight = (short)(m_ExcelHeadInfo.TitleFontHeight * 20);
                cellTitleStyle.SetFont(fontTitle);
                NPOI.SS.UserModel.ICell inputCell = row.CreateCell(0);
                inputCell.SetCellValue(m_ExcelHeadInfo.Title);
                inputCell.CellStyle = cellTitleStyle;
                // The title cell is merged across the header's columns, from column 0 to
                // HeadList.Count − 1. With five columns that is columns 0 to 4.
                sheet.AddMergedRegion(new CellRangeAddress(rowline, rowline, 0, m_ExcelHeadInfo.HeadList.Count - 1));
                rowline++;
            }
            // When the head element has no column children, the header row is skipped and no
            // column widths are set.
            if (m_ExcelHeadInfo.HeadList.Count > 0)
            {
                IRow rowhead = sheet.CreateRow(rowline);
                rowhead.Height = (short)(headHeight * 20);
                ICellStyle cellstylehead = workbook.CreateCellStyle();
                cellstylehead.Alignment = HorizontalAlignment.Center;
                cellstylehead.VerticalAlignment = VerticalAlignment.Center;
                cellstylehead.BorderTop = BorderStyle.Thin;
                cellstylehead.BorderBottom = BorderStyle.Thin;
                cellstylehead.BorderLeft = BorderStyle.Thin;
                cellstylehead.BorderRight = BorderStyle.Thin;

                IFont fonthead = workbook.CreateFont();
                fonthead.FontName = "宋体";
                fonthead.Boldweight = short.MaxValue;
                fonthead.FontHeight = (short)(headFontHeight * 20);
                cellstylehead.SetFont(fonthead);
                for (int i = 0; i < m_ExcelHeadInfo.HeadList.Count; i++)
                {
                    ICell cell = rowhead.CreateCell(i);
                    cell.SetCellValue(m_ExcelHeadInfo.HeadList[i]);
                    cell.CellStyle = cellstylehead;
                    // Column width is measured in 1/256ths of a character, so a Width of 20
                    // becomes 5120.
                    sheet.SetColumnWidth(i, m_ExcelHeadInfo.ColWidthList[i] * 256);
                }
                rowline++;
            }


            // FontHeight on the data element sets one font size for every data cell; a missing or
            // non-numeric value gives 0.
            XmlElement dataElement = excelElement.ChildNodes.Item(1) as XmlElement;
            string xFontHeight = dataElement.GetAttribute("FontHeight");
            int fontHeight = 0;
            int.TryParse(xFontHeight, out fontHeight);

            // All data cells share one style and one font, so the workbook gains only these
            // objects however many cells are written.
            ICellStyle cellsytle = workbook.CreateCellStyle();
            cellsytle.VerticalAlignment = VerticalAlignment.Center;
            cellsytle.BorderTop = BorderStyle.Thin;
            cellsytle.BorderBottom = BorderStyle.Thin;
            cellsytle.BorderLeft = BorderStyle.Thin;
            cellsytle.BorderRight = BorderStyle.Thin;

            IFont font = workbook.CreateFont();
             font.FontName = "宋体";
            font.FontHeight = (short)(fontHeight * 20);//设置字体大小
            cellsytle.SetFont(font);

            // One drawing patriarch per sheet holds all of its pictures. It is created once,
            // before the loop, and passed to setPic for each picture cell.
            HSSFPatriarch patriarch = (HSSFPatriarch)sheet.CreateDrawingPatriarch();
            // Each child of the data element is one row, written in document order from rowline
            // onward. Height is in points, and 20 is used when it is missing or not a short
            // integer.
            foreach (XmlElement recordElement in dataElement)
            {
                string xHeight = recordElement.GetAttribute("Height");
                short height = 20;
                if (!short.TryParse(xHeight, out height)) height = 20;

                IRow rowRecord= sheet.CreateRow(rowline);
                rowRecord.Height = (short)(height * 20);
                int n = 0;
                // Each child of a record is one cell, numbered from column 0 in document order.
                // This count is independent of the header's column count.
                foreach (XmlElement dataRecord in recordElement)
                {
                    NPOI.SS.UserModel.ICell inputcell = rowRecord.CreateCell(n);
                    inputcell.CellStyle = cellsytle;
                    // Any attribute at all marks the cell as a picture: the cell keeps its border
                    // style but gets no value, and the picture from Data and ext is anchored over
                    // it. A cell without attributes gets its inner text as a string value, so
                    // numbers are stored as text.
                    if (dataRecord.HasAttributes)
                    {
                        string ext = dataRecord.GetAttribute("ext");
                        string datacode = dataRecord.GetAttribute("Data");
                        setPic(workbook, patriarch, datacode, ext, sheet, rowline, n);
                    }
                    else
                    {
                        inputcell.SetCellValue(dataRecord.InnerText);
                    }
                    n++;
                }
                rowline++;
            }
            // The print area covers columns 0 to HeadList.Count − 1 and rows 1 to rowline − 1 on
            // sheet index 0. With a title, a header and three records, rowline ends at 5, so rows
            // 1–4 print. Row 0 always lies outside the area, whether it holds the title or, when
            // there is no title, the header.
            workbook.SetPrintArea(0, 0, m_ExcelHeadInfo.HeadList.Count - 1, 1, rowline - 1);
            sheet.PrintSetup.Scale = 100;


            // FileMode.Create replaces any file already at Path.
            FileStream output = new FileStream(xMLExcelName, FileMode.Create);
            workbook.Write(output);
            output.Close();
            return true;
        }
        /// <summary>
        /// Decodes a base64 image and places it over one cell. An ext of "JPEG" or "PNG" matches
        /// only in exactly those capitals, and any other value, including empty, registers the
        /// bytes as a DIB. An empty Data string adds nothing, and invalid base64 makes
        /// FromBase64String throw.
        /// </summary>
        private void setPic(HSSFWorkbook workbook, HSSFPatriarch patriarch, string picData, string sExt, NPOI.SS.UserModel.ISheet sheet, int rowline, int col)
        {
            if (picData.Length <= 0)
                return;
            byte[] arr = System.Convert.FromBase64String(picData);
            int format = 0;
            if ("JPEG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.JPEG);
            }
            else if ("PNG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.PNG);
            }
            else
            {
                format = workbook.AddPicture(arr, PictureType.DIB);
            }
            // The anchor starts 10 units in from the top-left corner of cell (col, rowline) and
            // ends at the top-left corner of cell (col + 1, rowline + 1), so the picture covers
            // that one cell. For example, col 2 and rowline 4 span from column 2 to column 3 and
            // from row 4 to row 5.
            HSSFClientAnchor anchor = new HSSFClientAnchor(10, 10, 0, 0, col, rowline, col + 1, rowline + 1);
            // AddPicture returned the picture's index in the workbook, and CreatePicture uses that
            // index to tie the drawing to those bytes.
            patriarch.CreatePicture(anchor, format);
        }
    }

    /// <summary>
    /// Builds one sheet from DataInfo.xml in the same way as ExcelDataInfo and appends it to the
    /// existing workbook named by the Path attribute. Unlike ExcelDataInfo, it accepts .xls or
    /// .xlsx and adds no empty sheets.
    /// </summary>
    class ExcelDataInfoAddOneSheet
    {
        protected ExcelHeadInfo m_ExcelHeadInfo;
        protected List<SimRowInfo> m_SimRowInfo;


        public ExcelDataInfoAddOneSheet()
        {
            m_ExcelHeadInfo = new ExcelHeadInfo();
        }
        public bool AddOneSheetForXml()
        {
            // Reads the same DataInfo.xml layout as ExcelDataInfo. The file named by Path must
            // already exist, because it is opened for reading before anything is written.
            string xFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DataInfo.xml";
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(xFileName);
            XmlElement excelElement = xDoc.SelectSingleNode("ExcelInfo") as XmlElement;
            string xMLExcelName = excelElement.GetAttribute("Path");
            string projectName = excelElement.GetAttribute("ProjectName");

            XmlElement headElement = excelElement.ChildNodes.Item(0) as XmlElement;
            m_ExcelHeadInfo.Title = headElement.GetAttribute("Title");
            string xtitleHeight = headElement.GetAttribute("TitleHeight");
            int titleHeight = 0;
            int.TryParse(xtitleHeight, out titleHeight);
            m_ExcelHeadInfo.TitleHeight = titleHeight;
            string xtitleFontHeight = headElement.GetAttribute("TitleFontHeight");
            int titleFontHeight = 0;
            int.TryParse(xtitleFontHeight, out titleFontHeight);
            m_ExcelHeadInfo.TitleFontHeight = titleFontHeight;
            string xHeadHeight = headElement.GetAttribute("HeadHeight");
            int headHeight = 0;
            int.TryParse(xHeadHeight, out headHeight);
            string xHeadFontHeight = headElement.GetAttribute("HeadFontHeight");
            int headFontHeight = 0;
            int.TryParse(xHeadFontHeight, out headFontHeight);
            string sheetName = headElement.GetAttribute("Sheet");
            if (sheetName == "")
            {
                sheetName = "导出成果";
            }

            foreach (XmlElement createHeadElement in headElement.ChildNodes)
            {
                string name = createHeadElement.GetAttribute("Name");
                string sWidth = createHeadElement.GetAttribute("Width");
                int width = 20;
                if (!int.TryParse(sWidth, out width)) width = 20;
                m_ExcelHeadInfo.HeadList.Add(name);
                m_ExcelHeadInfo.ColWidthList.Add(width);
            }
            NPOI.SS.UserModel.IWorkbook workbook = null;
            string FileExt = Path.GetExtension(xMLExcelName);
            // The source workbook is loaded fully from this stream, which is closed before the same
            // path is reopened for writing below.
            FileStream fs = File.OpenRead(xMLExcelName);
            // As in ExcelImport, only ".xls" in any letter case selects HSSF. The workbook is
            // later written back through the same object, so the file keeps its format.
            if (FileExt.Equals(".xls", StringComparison.OrdinalIgnoreCase))
            {
                workbook = new NPOI.HSSF.UserModel.HSSFWorkbook(fs);
            }
            else
            {
                workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fs);
            }
            fs.Close();
            // The new sheet is placed after the existing ones, so its index equals the previous
            // sheet count.
            ISheet sheet = workbook.CreateSheet(sheetName);

            sheet.Header.Center = String.Format("&23{0}", m_ExcelHeadInfo.Title);
            sheet.Header.Right = "\n共&N页  第&P页";
            sheet.Header.Left = string.Format("\n工程名称:{0}", projectName);
            int rowline = 0;
            if (m_ExcelHeadInfo.Title.Length > 0)
            {
                IRow row = sheet.CreateRow(rowline);
                row.Height = (short)(m_ExcelHeadInfo.TitleHeight * 20);
                ICellStyle cellTitleStyle = workbook.CreateCellStyle();
                cellTitleStyle.Alignment = HorizontalAlignment.Center;
                cellTitleStyle.VerticalAlignment = VerticalAlignment.Center;

                IFont fontTitle = workbook.CreateFont();
                fontTitle.FontName = "宋体";
                fontTitle.Boldweight = short.MaxValue;
                fontTitle.FontHeight = (short)(m_ExcelHeadInfo.TitleFontHeight * 20);
                cellTitleStyle.SetFont(fontTitle);
                NPOI.SS.UserModel.ICell inputCell = row.CreateCell(0);
                inputCell.SetCellValue(m_ExcelHeadInfo.Title);
                inputCell.CellStyle = cellTitleStyle;
                sheet.AddMergedRegion(new CellRangeAddress(rowline, rowline, 0, m_ExcelHeadInfo.HeadList.Count - 1));
                rowline++;
            }
            if (m_ExcelHeadInfo.HeadList.Count > 0)
            {
                IRow rowhead = sheet.CreateRow(rowline);
                rowhead.Height = (short)(headHeight * 20);
                ICellStyle cellstylehead = workbook.CreateCellStyle();
                cellstylehead.Alignment = HorizontalAlignment.Center;
                cellstylehead.VerticalAlignment = VerticalAlignment.Center;
                cellstylehead.BorderTop = BorderStyle.Thin;
                cellstylehead.BorderBottom = BorderStyle.Thin;
                cellstylehead.BorderLeft = BorderStyle.Thin;
                cellstylehead.BorderRight = BorderStyle.Thin;

                IFont fonthead = workbook.CreateFont();
                fonthead.FontName = "宋体";
                fonthead.Boldweight = short.MaxValue;
                fonthead.FontHeight = (short)(headFontHeight * 20);
                cellstylehead.SetFont(fonthead);
                for (int i = 0; i < m_ExcelHeadInfo.HeadList.Count; i++)
                {
                    ICell cell = rowhead.CreateCell(i);
                    cell.SetCellValue(m_ExcelHeadInfo.HeadList[i]);
                    cell.CellStyle = cellstylehead;
                    sheet.SetColumnWidth(i, m_ExcelHeadInfo.ColWidthList[i] * 256);
                }
                rowline++;
            }


            XmlElement dataElement = excelElement.ChildNodes.Item(1) as XmlElement;
            string xFontHeight = dataElement.GetAttribute("FontHeight");
            int fontHeight = 0;
            int.TryParse(xFontHeight, out fontHeight);

            ICellStyle cellsytle = workbook.CreateCellStyle();
            cellsytle.VerticalAlignment = VerticalAlignment.Center;
            cellsytle.BorderTop = BorderStyle.Thin;
            cellsytle.BorderBottom = BorderStyle.Thin;
            cellsytle.BorderLeft = BorderStyle.Thin;
            cellsytle.BorderRight = BorderStyle.Thin;

            IFont font = workbook.CreateFont();
            font.FontName = "宋体";
            font.FontHeight = (short)(fontHeight * 20);//设置字体大小
            cellsytle.SetFont(font);

            // IDrawing and CreateAnchor place pictures the same way whether the workbook is HSSF
            // or XSSF.
            IDrawing patriarch = sheet.CreateDrawingPatriarch();
            foreach (XmlElement recordElement in dataElement)
            {
                string xHeight = recordElement.GetAttribute("Height");
                short height = 20;
                if (!short.TryParse(xHeight, out height)) height = 20;

                IRow rowRecord = sheet.CreateRow(rowline);
                rowRecord.Height = (short)(height * 20);
                int n = 0;
                foreach (XmlElement dataRecord in recordElement)
                {
                    NPOI.SS.UserModel.ICell inputcell = rowRecord.CreateCell(n);
                    inputcell.CellStyle = cellsytle;
                    if (dataRecord.HasAttributes)
                    {
                        string ext = dataRecord.GetAttribute("ext");
                        string datacode = dataRecord.GetAttribute("Data");
                        setPic(workbook, patriarch, datacode, ext, sheet, rowline, n);
                    }
                    else
                    {
                        inputcell.SetCellValue(dataRecord.InnerText);
                    }
                    n++;
                }
                rowline++;
            }
            // The print area goes on the sheet just added, not on the workbook's first sheet.
            workbook.SetPrintArea(workbook.GetSheetIndex(sheet), 0, m_ExcelHeadInfo.HeadList.Count - 1, 1, rowline - 1);
            sheet.PrintSetup.Scale = 100;


            // FileMode.Create truncates the source file, and the whole workbook, old sheets and
            // the new one, is written back into it.
            FileStream output = new FileStream(xMLExcelName, FileMode.Create);
            workbook.Write(output);
            output.Close();
            return true;
        }
        /// <summary>
        /// Places pictures like ExcelDataInfo's setPic, but through interfaces that work for both
        /// workbook formats.
        /// </summary>
        private void setPic(NPOI.SS.UserModel.IWorkbook workbook, IDrawing patriarch, string picData, string sExt, NPOI.SS.UserModel.ISheet sheet, int rowline, int col)
        {
            if (picData.Length <= 0)
                return;
            byte[] arr = System.Convert.FromBase64String(picData);
            int format = 0;
            if ("JPEG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.JPEG);
            }
            else if ("PNG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.PNG);
            }
            else
            {
                format = workbook.AddPicture(arr, PictureType.DIB);
            }
            // CreateAnchor takes the same arguments as the HSSF anchor: a 10-unit offset into cell
            // (col, rowline), ending at the corner of (col + 1, rowline + 1).
            IClientAnchor anchor = patriarch.CreateAnchor(10, 10, 0, 0, col, rowline, col + 1, rowline + 1);
            patriarch.CreatePicture(anchor, format);
        }
    }
    /// <summary>
    /// Builds a new .xls workbook from MultiDataInfo.xml, with one sheet for each child of the
    /// ExcelInfo root, each laid out as in ExcelDataInfo.
    /// </summary>
    class ExcelDataInfoMultiSheet
    {
        protected List<ExcelHeadInfo> m_ExcelHeadInfoList;
        protected List<List<SimRowInfo>> m_SimRowInfoList;


        public ExcelDataInfoMultiSheet()
        {

        }
        public bool DoAnalyse()
        {
            // Each child element of the root describes one sheet, with its head as first child and
            // its data as second child. Path and ProjectName on the root apply to all sheets.
            string xFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MultiDataInfo.xml";
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(xFileName);
            XmlElement excelElement = xDoc.SelectSingleNode("ExcelInfo") as XmlElement;
            string xMLExcelName = excelElement.GetAttribute("Path");
            string projectName = excelElement.GetAttribute("ProjectName");
            HSSFWorkbook workbook = new HSSFWorkbook();
            // Every child node of the root must be an element, because the foreach cast fails on
            // any other node. Sheets are created in document order.
            foreach (XmlElement sheetInfoElement in excelElement)
            {
                // The sheet element's Title names the sheet, while the head element's Title
                // supplies the title row and the page-header text.
                string title = sheetInfoElement.GetAttribute("Title");
                
                ISheet sheet = workbook.CreateSheet(title);

                XmlElement headElement = sheetInfoElement.ChildNodes.Item(0) as XmlElement;
                // Each sheet gets its own head info, so columns from one sheet never carry over
                // into the next.
                ExcelHeadInfo info =new ExcelHeadInfo ();
                info.Title = headElement.GetAttribute("Title");
                string xtitleHeight = headElement.GetAttribute("TitleHeight");
                int titleHeight = 0;
                int.TryParse(xtitleHeight, out titleHeight);
                info.TitleHeight= titleHeight;
                string xtitleFontHeight = headElement.GetAttribute("TitleFontHeight");
                int titleFontHeight = 0;
                int.TryParse(xtitleFontHeight, out titleFontHeight);
                info.TitleFontHeight = titleFontHeight;
                string xHeadHeight = headElement.GetAttribute("HeadHeight");
                int headHeight = 0;
                int.TryParse(xHeadHeight, out headHeight);
                string xHeadFontHeight = headElement.GetAttribute("HeadFontHeight");
                int headFontHeight = 0;
                int.TryParse(xHeadFontHeight, out headFontHeight);
                

                foreach (XmlElement createHeadElement in headElement.ChildNodes)
                {
                    string name = createHeadElement.GetAttribute("Name");
                    string sWidth = createHeadElement.GetAttribute("Width");
                    int width = 20;
                    if (!int.TryParse(sWidth, out width)) width = 20;
                    info.HeadList.Add(name);
                    info.ColWidthList.Add(width);
                }


                sheet.Header.Center = String.Format("&23{0}", info.Title);
                sheet.Header.Right = "\n共&N页  第&P页";
                sheet.Header.Left = string.Format("\n工程名称:{0}", projectName);
                // Row numbering starts again at 0 for each sheet.
                int rowline = 0;
                if (info.Title.Length > 0)
                {
                    IRow row = sheet.CreateRow(rowline);
                    row.Height = (short)(info.TitleHeight * 20);
                    ICellStyle cellTitleStyle = workbook.CreateCellStyle();
                    cellTitleStyle.Alignment = HorizontalAlignment.Center;
                    cellTitleStyle.VerticalAlignment = VerticalAlignment.Center;

                    IFont fontTitle = workbook.CreateFont();
                    fontTitle.FontName = "宋体";
                    fontTitle.Boldweight = short.MaxValue;
                    fontTitle.FontHeight = (short)(info.TitleFontHeight * 20);
                    cellTitleStyle.SetFont(fontTitle);
                    NPOI.SS.UserModel.ICell inputCell = row.CreateCell(0);
                    inputCell.SetCellValue(info.Title);
                    inputCell.CellStyle = cellTitleStyle;
                    sheet.AddMergedRegion(new CellRangeAddress(rowline, rowline, 0, info.HeadList.Count - 1));
                    rowline++;
                }
                if (info.HeadList.Count > 0)
                {
                    IRow rowhead = sheet.CreateRow(rowline);
                    rowhead.Height = (short)(headHeight * 20);
                    ICellStyle cellstylehead = workbook.CreateCellStyle();
                    cellstylehead.Alignment = HorizontalAlignment.Center;
                    cellstylehead.VerticalAlignment = VerticalAlignment.Center;
                    cellstylehead.BorderTop = BorderStyle.Thin;
                    cellstylehead.BorderBottom = BorderStyle.Thin;
                    cellstylehead.BorderLeft = BorderStyle.Thin;
                    cellstylehead.BorderRight = BorderStyle.Thin;

                    IFont fonthead = workbook.CreateFont();
                    fonthead.FontName = "宋体";
                    fonthead.Boldweight = short.MaxValue;
                    fonthead.FontHeight = (short)(headFontHeight * 20);
                    cellstylehead.SetFont(fonthead);
                    for (int i = 0; i < info.HeadList.Count; i++)
                    {
                        ICell cell = rowhead.CreateCell(i);
                        cell.SetCellValue(info.HeadList[i]);
                        cell.CellStyle = cellstylehead;
                        sheet.SetColumnWidth(i, info.ColWidthList[i] * 256);
                    }
                    rowline++;
                }


                XmlElement dataElement = sheetInfoElement.ChildNodes.Item(1) as XmlElement;
                string xFontHeight = dataElement.GetAttribute("FontHeight");
                int fontHeight = 0;
                int.TryParse(xFontHeight, out fontHeight);

                ICellStyle cellsytle = workbook.CreateCellStyle();
                cellsytle.VerticalAlignment = VerticalAlignment.Center;
                cellsytle.BorderTop = BorderStyle.Thin;
                cellsytle.BorderBottom = BorderStyle.Thin;
                cellsytle.BorderLeft = BorderStyle.Thin;
                cellsytle.BorderRight = BorderStyle.Thin;

                IFont font = workbook.CreateFont();
                font.FontName = "宋体";
                font.FontHeight = (short)(fontHeight * 20);//设置字体大小
                cellsytle.SetFont(font);

                // The cast holds because the workbook is always HSSF here.
                HSSFPatriarch patriarch = (HSSFPatriarch)sheet.CreateDrawingPatriarch();
                foreach (XmlElement recordElement in dataElement)
                {
                    string xHeight = recordElement.GetAttribute("Height");
                    short height = 20;
                    if (!short.TryParse(xHeight, out height)) height = 20;

                    IRow rowRecord = sheet.CreateRow(rowline);
                    rowRecord.Height = (short)(height * 20);
                    int n = 0;
                    foreach (XmlElement dataRecord in recordElement)
                    {
                        NPOI.SS.UserModel.ICell inputcell = rowRecord.CreateCell(n);
                        inputcell.CellStyle = cellsytle;
                        if (dataRecord.HasAttributes)
                        {
                            string ext = dataRecord.GetAttribute("ext");
                            string datacode = dataRecord.GetAttribute("Data");
                            setPic(workbook, patriarch, datacode, ext, sheet, rowline, n);
                        }
                        else
                        {
                            inputcell.SetCellValue(dataRecord.InnerText);
                        }
                        n++;
                    }
                    rowline++; 
                }
                // Each pass sets the print area of the sheet it has just filled.
                workbook.SetPrintArea(workbook.GetSheetIndex(sheet), 0, info .HeadList.Count - 1, 1, rowline - 1);
                sheet.PrintSetup.Scale = 100;
            }
            // With no sheet children the loop creates nothing, and these three empty sheets are
            // added instead so the written workbook still has sheets.
            if (excelElement.ChildNodes.Count < 1)
            {
                workbook.CreateSheet("Sheet1");
                workbook.CreateSheet("Sheet2");
                workbook.CreateSheet("Sheet3");
            }
            // FileMode.Create replaces any existing file at Path, and the content is always in
            // .xls format.
            FileStream output = new FileStream(xMLExcelName, FileMode.Create);
            workbook.Write(output);
            output.Close();
            return true;
        }
        /// <summary>
        /// Same picture placement as ExcelDataInfo's setPic: JPEG and PNG by exact name, anything
        /// else as DIB, nothing for empty data.
        /// </summary>
        private void setPic(HSSFWorkbook workbook, HSSFPatriarch patriarch, string picData, string sExt, NPOI.SS.UserModel.ISheet sheet, int rowline, int col)
        {
            if (picData.Length <= 0)
                return;
            byte[] arr = System.Convert.FromBase64String(picData);
            int format = 0;
            if ("JPEG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.JPEG);
            }
            else if ("PNG" == sExt)
            {
                format = workbook.AddPicture(arr, PictureType.PNG);
            }
            else
            {
                format = workbook.AddPicture(arr, PictureType.DIB);
            }
            HSSFClientAnchor anchor = new HSSFClientAnchor(10, 10, 0, 0, col, rowline, col + 1, rowline + 1);
            patriarch.CreatePicture(anchor, format);
        }
    }
}
