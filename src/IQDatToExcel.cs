using System;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Runtime.InteropServices;

namespace IQDatToExcel
{
    /// <summary>
    /// Colors of text output
    /// </summary>
    public enum MessageType
    {
        PASS,
        FAIL,
        EXCEPTION,
        WARNING,
        MESSAGE,
        HEADER,
    };

    /// <summary>
    /// System.Console utility class for managing text out and colorization..
    /// </summary>
    public class IOUtil
    {
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE = -12;
        static CharacterAttributes OriginalAttributes;

        [DllImport("Kernel32.dll")]
        static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("Kernel32.dll")]
        static extern Boolean SetConsoleTextAttribute(IntPtr hConsoleOutput, CharacterAttributes wAttributes);

        [DllImport("Kernel32.dll")]
        static extern Boolean GetConsoleScreenBufferInfo(IntPtr hConsoleOutput, ref CONSOLE_SCREEN_BUFFER_INFO lpConsoleScreenBufferInfo);

        static Boolean SetForeGroundColour(CharacterAttributes attributes)
        {
            IntPtr hConsole = GetStdHandle(STD_OUTPUT_HANDLE);

            // GetStdHandle returns zero when there is no standard output handle. In that case the
            // colour is left alone and false is returned.
            if (hConsole != IntPtr.Zero) {

                // The console colour is captured only on the first colour change. Every later
                // WriteLine restores to that value. If the query fails it stays Unknown (0), so it
                // is tried again next time and no restore happens.
                if (OriginalAttributes == CharacterAttributes.Unknown) {
                    OriginalAttributes = GetForeGroundColour(hConsole);
                }

                return SetConsoleTextAttribute(hConsole, attributes);
            }
        
            return false;
        }

        static CharacterAttributes GetForeGroundColour(IntPtr hConsole)
        {
            CONSOLE_SCREEN_BUFFER_INFO info = new CONSOLE_SCREEN_BUFFER_INFO();
            CharacterAttributes attributes = CharacterAttributes.Unknown;

            // When GetConsoleScreenBufferInfo fails, Unknown is returned, and the caller treats
            // that as "no original colour known".
            if (GetConsoleScreenBufferInfo(hConsole, ref info)) {
                attributes = info.wAttributes;
            }

            return attributes;
        }    

        public static void WriteLine(string value, MessageType messageType)
        {
            string text = null;
            CharacterAttributes characterAttributes = CharacterAttributes.Unknown;

            switch(messageType) 
            {
                case MessageType.EXCEPTION:
                case MessageType.WARNING:
                    // Warnings and exceptions share one colour, red plus green at high intensity,
                    // and are prefixed with the enum name, as in "WARNING: ".
                    text = messageType.ToString("G") + ": " + value;
                    characterAttributes = CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_INTENSITY;
                    break;

                case MessageType.FAIL:
                    text = messageType.ToString("G") + ": " + value;
                    characterAttributes = CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_INTENSITY;
                    break;
                    
                case MessageType.PASS:
                    text = messageType.ToString("G") + ": " + value;
                    characterAttributes = CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_INTENSITY;
                    break;

                // MESSAGE and HEADER print the text without a prefix, in bright white.
                default:
                    text = value;
                    characterAttributes = CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_BLUE | CharacterAttributes.FOREGROUND_INTENSITY;
                    break;
            }

            SetForeGroundColour(characterAttributes);

            // Failures and exceptions go to standard error, and everything else goes to standard
            // output, so the pass/fail text can be redirected separately.
            if (messageType == MessageType.FAIL || messageType == MessageType.EXCEPTION) {
                Console.Error.WriteLine(text);
            }
            else {
                Console.WriteLine(text);
            }

            // Restoring only when the original colour is known avoids setting the text to
            // attribute 0, which would be black on black.
            if (OriginalAttributes != CharacterAttributes.Unknown) {
                SetForeGroundColour(OriginalAttributes);
            }
        }

        public static void WriteException(Exception ex)
        {
            IOUtil.WriteLine(ex.Message, MessageType.EXCEPTION);
        }

        [FlagsAttribute]
        enum CharacterAttributes : ushort
        {
            /// <summary>
            /// Unknown
            /// </summary>
            Unknown = 0x0000,

            /// <summary>
            /// Foreground color blue.
            /// </summary>
            FOREGROUND_BLUE = 0x0001,

            /// <summary>
            /// Foreground color green.
            /// </summary>
            FOREGROUND_GREEN = 0x0002,

            /// <summary>
            /// Foreground color red.
            /// </summary>
            FOREGROUND_RED = 0x0004,

            /// <summary>
            /// The foreground color is intensified due to the use of high-intensity colors.
            /// </summary>
            FOREGROUND_INTENSITY = 0x0008,

            /// <summary>
            /// Background color blue (use to give backgroud color to CTRL text).
            /// </summary>
            BACKGROUND_BLUE = 0x0010,

            /// <summary>
            /// Background color green (use to give backgroud color to CTRL text).
            /// </summary>
            BACKGROUND_GREEN = 0x0020,

            /// <summary>
            /// Background color red (use to give backgroud color to CTRL text).
            ///</summary>
            BACKGROUND_RED = 0x0040,

            /// <summary>
            /// Background is intensified (use with BACKGROUND_GREEN to get light green).
            /// </summary>
            BACKGROUND_INTENSITY = 0x0080,

            /// <summary>
            /// Leading byte.
            /// </summary>
            COMMON_LVB_LEADING_BYTE = 0x0100,

            /// <summary>
            /// Trailing byte.
            /// </summary>
            COMMON_LVB_TRAILING_BYTE = 0x0200,

            /// <summary>
            /// Top horizontal.
            /// </summary>
            COMMON_LVB_GRID_HORIZONTAL = 0x0400,

            /// <summary>
            /// Left vertical.
            /// </summary>
            COMMON_LVB_GRID_LVERTICAL = 0x0800,

            /// <summary>
            /// Right vertical.
            /// </summary>
            COMMON_LVB_GRID_RVERTICAL = 0x1000,

            /// <summary>
            /// Reverse foreground and background attribute.
            /// </summary>
            COMMON_LVB_REVERSE_VIDEO = 0x4000,

            /// <summary>
            /// Underscore.
            /// </summary>
            COMMON_LVB_UNDERSCORE = 0x8000,

            /// <summary>
            /// Double byte character
            /// </summary>
            COMMON_LVB_SBCSDBCS = (COMMON_LVB_LEADING_BYTE | COMMON_LVB_TRAILING_BYTE),
        }

        // ReSharper disable UnusedMember.Local
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct COORD
        {
            public short X;
            public short Y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SMALL_RECT
        {
            public short Left;
            public short Top;
            public short Right;
            public short Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct CONSOLE_SCREEN_BUFFER_INFO
        {
            public COORD dwSize;
            public COORD dwCursorPosition;
            public CharacterAttributes wAttributes;
            public SMALL_RECT srWindow;
            public COORD dwMaximumWindowSize;
        }
        // ReSharper restore UnusedMember.Local
    }

    /// <summary>
    /// Exports Inquisit iqdat files to XLSX Excel format.
    /// </summary>
    class Program
    {
        #region Constants

        public const String LineSpacer = "-----------------------------------------------------";
        private const String Spacer = "   ";

        // console help message
        private const String HelpMessage = @"
Northwind Tools (R) IQDat to Excel Data Exporter

Usage: iqdattoexcel /s:<iqdat source file> /x:<xlsx destination file>

Switches:

/s:<source file>
   Path to the iqdat source file to be exported

/x
   Path to the Excel file containing the exported data 

/? or /help
   Show help.
";

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize member variables
        /// </summary>
        static Program()
        {
        }

        #endregion

        #region Command Line Properties

        protected static String SourcePath { get; set; }
        protected static String DestinationPath { get; set; }
        private static String _msiPath = String.Empty;

        #endregion

        #region Main

        private static int Main(string[] args)
        {
            if (ProcessCommandLineArgs() == false)
                return 1;

            if (ConvertToExcel() == false)
                return 1;

            return 0;
        }

        /// <summary>
        /// Process the command line
        /// </summary>
        /// <returns>True on success or else false.</returns>
        public static Boolean ProcessCommandLineArgs()
        {
            // load arg variables
            var args = Environment.GetCommandLineArgs();

            try {

                // Index 0 holds the program path from Environment.GetCommandLineArgs, so only
                // later entries are read as switches. The args passed to Main are not used here.
                for (int index = 0; index < args.Length; index++) {

                    if (index >= 1) {

                        String Arg = args[index];
                        // Every argument after the program path is cut to its first two
                        // characters, so "/help" arrives here as "/h" and the "/help" case is
                        // never matched on its own. An argument shorter than two characters makes
                        // Remove throw, and the catch below reports it as an exception.
                        var switchString = Arg.Remove(2, Arg.Length - 2);

                        switch (switchString) {

                            case "/h":
                            case "/help":
                            case "/?":

                                ShowHelp();
                                return false;

                            case "/s" :
                            case "/S":

                                // Skips the two-character switch and the separator character after
                                // it, so "/s:data.iqdat" gives "data.iqdat". Surrounding double
                                // quotes are trimmed. A bare "/s" makes Substring throw because
                                // the length becomes negative.
                                SourcePath = Arg.Substring(3, Arg.Length - 3).Trim('"');
                                break;

                            case "/x":
                            case "/X":

                                DestinationPath = Arg.Substring(3, Arg.Length - 3).Trim('"');
                                break;
                        }
                    }
                }

                // Both paths are required. Only the first one missing is reported.
                if (String.IsNullOrEmpty(SourcePath))
                {
                    IOUtil.WriteLine("No source path was specified.", MessageType.FAIL);
                    return false;
                }

                if (String.IsNullOrEmpty(DestinationPath))
                {
                    IOUtil.WriteLine("No destination path was specified.", MessageType.FAIL);
                    return false;
                }

            }
            catch(Exception ex) {

                IOUtil.WriteException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Show help in console window.
        /// </summary>
        public static void ShowHelp()
        {
            IOUtil.WriteLine(HelpMessage, MessageType.MESSAGE);
        }

        /// <summary>
        /// Convert the data file to Excel format
        /// </summary>
        public static Boolean ConvertToExcel()
        {
            SpreadsheetDocument excelDocument = null;
            StreamReader reader = null;
            FileStream stream = null;
            OpenXmlWriter writer = null;

            try
            {
                // make sure the source is of the correct type
                var SourceType = Path.GetExtension(SourcePath).ToLowerInvariant();

                // The extension comparison ignores case, so ".DAT" is accepted too.
                if (SourceType != ".dat" && SourceType != ".iqdat")
                {
                    IOUtil.WriteLine(String.Format("Source file {0} must be a .dat or .iqdat file.", SourcePath), MessageType.FAIL);
                    return false;
                }

                if (File.Exists(SourcePath) == false) {

                    IOUtil.WriteLine(String.Format("Source file {0} does not exist.", SourcePath), MessageType.FAIL);
                    return false;
                }

                // make sure the destination is of the correct type
                var DestinationType = Path.GetExtension(DestinationPath);

                // A destination with no extension is allowed and gets ".xlsx" added below. Any
                // other extension is rejected. Case is ignored, so ".XLSX" is accepted too.
                if (String.IsNullOrEmpty(DestinationType) == false && String.Equals(DestinationType, ".xlsx", StringComparison.OrdinalIgnoreCase) == false)
                {
                    IOUtil.WriteLine(String.Format("Destinatio path {0} has invalid extension {1}.", DestinationPath, DestinationType), MessageType.FAIL);
                    return false;
                }

                // if the path is to a directory add a file name based on the source file name
                var DestinationFileName = Path.GetFileName(DestinationPath);

                // A path that ends in a separator has an empty file name. The source file name,
                // without its extension, is used in its place. Because that combined path has no
                // extension, the ".xlsx" step below still applies.
                if (String.IsNullOrEmpty(DestinationFileName)) {

                    DestinationPath = Path.Combine(DestinationPath, Path.GetFileNameWithoutExtension(SourcePath));
                }

                // if the destination is a file with now extension speficy the xlsx extension
                if (String.IsNullOrEmpty(DestinationType)) {

                    DestinationPath = DestinationPath + ".xlsx";
                }

                // remove the destination file if its alreay present
                if (File.Exists(DestinationPath)) {

                    // The existing file is deleted before SpreadsheetDocument.Create writes a new
                    // package at the same path.
                    File.Delete(DestinationPath);
                }

                // create the excel spreadsheet document
                excelDocument = SpreadsheetDocument.Create(DestinationPath, SpreadsheetDocumentType.Workbook);

                // create the workbook
                WorkbookPart workbookPart = excelDocument.AddWorkbookPart();

                // initialize the workbook
                workbookPart.Workbook = new Workbook();

                // declare and initialize the worksheets within the workbook
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

                // add the worksheet to the workbook
                WorksheetPart worksheetpart = workbookPart.AddNewPart<WorksheetPart>();
                // The sheet is tied to its worksheet part through the relationship id. SheetId
                // must be unique within the workbook, and this is the only sheet.
                Sheet inquisitDataSheet = new Sheet() { Id = excelDocument.WorkbookPart.GetIdOfPart(worksheetpart), SheetId = 1, Name = "Inquisit Data" };

                sheets.Append(inquisitDataSheet);

                // open the source file
                stream = File.OpenRead(SourcePath);
                reader = new StreamReader(stream);

                // open the destination file
                writer = OpenXmlWriter.Create(worksheetpart); 
                
                // loop thru the iqdata file and write the cells to the excel file
                writer.WriteStartElement(new Worksheet());
                // SheetData must be the open element before any Row is written. The writer streams
                // the rows, so the whole file is never held in memory.
                writer.WriteStartElement(new SheetData());
                String line = null;
                String[] splitLine = null;

                while((line = reader.ReadLine()) != null) {

                    // No row or cell references are written, so every line lands in the next row
                    // and its values fill columns from A onward. A blank line still produces an
                    // empty row.
                    writer.WriteStartElement(new Row());

                    // split the line by tab space
                    splitLine = line.Split('\t');

                    // itereate through the entires in the line adding each as a new cell
                    foreach(var lineEntry in splitLine) {

                        var doubleVal = 0.0d;

                        // The invariant culture is tried first, so "1.5" reads as 1.5. Only when
                        // that fails does de-DE get a turn, so "1,5" also reads as 1.5. NumberStyles.Float
                        // allows no thousands separator, so "1,234" also reaches de-DE and reads as 1.234.
                        if(Double.TryParse(lineEntry, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleVal)
                           ||
                           Double.TryParse(lineEntry, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out doubleVal))
                            writer.WriteElement(new Cell(new CellValue(doubleVal.ToString(CultureInfo.InvariantCulture))) { DataType = CellValues.Number });
                        else
                            writer.WriteElement(new Cell(new CellValue(lineEntry)) { DataType = CellValues.String });
                    }

                    writer.WriteEndElement();
                }

                // These calls close SheetData and then Worksheet, in reverse order of opening, so
                // the XML is well formed.
                writer.WriteEndElement();
                writer.WriteEndElement();

                return true;
            }
            catch (Exception ex)
            {
                IOUtil.WriteException(ex);
                return false;
            }
            finally
            {
                // The writer and the document must be closed in this order, writer first, so the
                // worksheet part is flushed before the package is saved. On an exception the
                // partly written file is still closed and left on disk.
                if (reader != null)
                    reader.Close();

                if (stream != null)
                    stream.Close();

                if (writer != null)
                    writer.Close();

                if (excelDocument != null)
                    excelDocument.Close();
            }
        }

        #endregion
    }
}
