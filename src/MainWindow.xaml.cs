/*
 * Charts register values read from tab- or semicolon-separated log files in a WPF window, using
 * chart and register definitions from Config.xml next to the executable. LoadDoc fills the static
 * tables of SetupChart from the XML. LoadFileLog turns each log row into scaled, timestamped
 * samples keyed per register and bitmask. DrawChart lays out one panel per visible chart on the
 * Graph canvas, with axis marks, polylines, a legend and a map from points to tooltip text. Trace
 * mode reloads a copy of the log on a DispatcherTimer; printing captures each chart as a bitmap,
 * one per timer tick, and then pages the bitmaps through a PrintDocument.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Collections;
using System.Windows.Shapes;
using System.Windows.Media;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Drawing.Printing;

namespace Daldaren
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Configuration document from the last LoadDoc. SaveDoc rewrites its chart elements in
        /// place and saves it, so SaveDoc returns false until a config has been loaded.
        /// </summary>
        protected XmlDocument m_docConfig;
        /// <summary>
        /// Box whose text change armed the input timer; UpdateTextBox sets it back to null after
        /// validating.
        /// </summary>
        private TextBox m_textBoxEditing;
        /// <summary>
        /// Log format: 1 for tab-separated text and 2 for semicolon-separated CSV, matching the
        /// open dialog's filter index. LoadFileLog can switch a file from 1 to 2, and the periodic
        /// reload reuses the stored value.
        /// </summary>
        private short m_nTypeFile;
        private PrintDocument m_printDoc;
        /// <summary>
        /// Pen position on the current print page. It is carried between PrintPage calls and moved
        /// down after each image.
        /// </summary>
        private System.Drawing.PointF m_pointPrint;
        /// <summary>
        /// Printable area reported by the print dialog, in WPF units. SaveChartAsBitmap shrinks
        /// each capture to fit this area less a 140-unit margin.
        /// </summary>
        private double m_dPrintHeight;
        private double m_dPrintWidth;
        /// <summary>
        /// Tooltip shown for a data point. Each mouse move closes it before a new one may open.
        /// </summary>
        private ToolTip m_toolTipDataPoint;
        /// <summary>
        /// Directory of the executing assembly, taken from its code base. The constructor strips a
        /// leading "file:\" so that Config.xml can be opened as a plain path.
        /// </summary>
        protected string m_sDirApp = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
        /// <summary>
        /// Loaded samples per register key. The value list and the time list for a key grow
        /// together, so index i in one belongs with index i in the other. LoadFileLog replaces both
        /// maps before each load.
        /// </summary>
        private Dictionary<uint, List<double>> m_mapRegToVal = new Dictionary<uint, List<double>>();
        private Dictionary<uint, List<DateTime>> m_mapRegToTime = new Dictionary<uint, List<DateTime>>();
        /// <summary>
        /// Canvas position of each plotted point, mapped to its tooltip text. DrawChart clears and
        /// refills it, and Graph_MouseMove searches it.
        /// </summary>
        private Dictionary<Point, string> m_mapPointGraphToData = new Dictionary<Point, string>();
        /// <summary>
        /// Fires once, shortly after start-up, to load the log named on the command line.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_timerStartLoad = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Trace-mode reload timer. Its interval is the periodic update in seconds.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_timerPeriod = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Debounces typing: a text change arms it, and after 3 s UpdateTextBox validates the box
        /// being edited.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_timerTextInput = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Steps through the charts during print preparation. Each tick captures the chart drawn on
        /// the tick before and then draws the next one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_timerPrint = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Chart visibility flags saved when printing starts. Printing shows one chart at a time,
        /// and these flags are put back after the last page.
        /// </summary>
        private ArrayList m_arChartsVisiblePrev = new ArrayList();
        /// <summary>
        /// Path of the loaded log, without the trailing "0" of the copy that trace mode reads.
        /// </summary>
        private string m_sFileLog = "";
        /// <summary>
        /// Log file and type given on the command line. A type of -1 means none, and loading at
        /// start-up needs both values.
        /// </summary>
        private string m_sFileLogStart = "";
        private short m_nTypeFileStart = -1;
        /// <summary>
        /// Print progress. It is -1 before the first capture, then the index of the chart being
        /// captured, and during paging the index of the next image to print.
        /// </summary>
        protected short m_nIndexPrintCharts = -1;
        /// <summary>
        /// Captured chart images and their scaled sizes, kept in two parallel lists. Both lists are
        /// emptied, and the images disposed, after the last page.
        /// </summary>
        private List<System.Drawing.Image> m_listGraphs = new List<System.Drawing.Image>();
        private List<Rect> m_listGraphsBound = new List<Rect>();
        /// <summary>
        /// Window title from XAML. It serves as the print heading and as the prefix to which the
        /// log path is appended.
        /// </summary>
        private string m_sTitleOrg = "";
        /// <summary>
        /// Start folder for the open and export dialogs. It is the application directory unless
        /// -arg1 gives another.
        /// </summary>
        private string m_sDirLog = "";

        /// <summary>
        /// Loads the config and sets a date range reaching 7200 days (about 19.7 years) back. Then
        /// wires the timers and reads four command-line switches. Each switch is searched over the
        /// whole argument list, so the order of the switches does not matter.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // A path that starts with "file:\" loses those six characters, so "file:\C:\App"
            // becomes "C:\App".
            if (m_sDirApp.IndexOf("file:\\") == 0)
            {
                m_sDirApp = m_sDirApp.Remove(0, 6);
            }
            LoadDoc(m_sDirApp + "\\Config.xml");
            // UpdatePeriodInfo runs first because it writes the period box, and the timer interval
            // below is read from that box.
            UpdatePeriodInfo();
            datePickerStart.SelectedDate = DateTime.Now - TimeSpan.FromDays(7200);
            datePickerEnd.SelectedDate = DateTime.Now;
            m_timerPeriod.IsEnabled = false;
            // Convert.ToInt32 throws on non-numeric text. At this point the box holds the 10 or
            // 600 that UpdatePeriodInfo just wrote.
            m_timerPeriod.Interval = TimeSpan.FromSeconds(Convert.ToInt32(textBoxPeriodic.Text));
            m_timerPeriod.Tick += new EventHandler(timerPeriod_Tick);
            m_timerTextInput.IsEnabled = false;
            m_timerTextInput.Interval = TimeSpan.FromSeconds(3);
            m_timerTextInput.Tick += new EventHandler(timerTextInput_Tick);
            m_timerPrint.Tick += new EventHandler(timerPrint_Tick);
            m_timerPrint.IsEnabled = false;
            // 100000 ticks of 100 ns each give 10 ms between print steps.
            m_timerPrint.Interval = new TimeSpan(100000);
            m_sTitleOrg = Title;
            // Element 0 of the array is the program path; the switches follow it.
            string[] args = Environment.GetCommandLineArgs();
            m_sDirLog = m_sDirApp;
            for (int i = 0; i < args.Length; i++)
            {
                // -arg1 takes every following argument up to the next one starting with "-arg" and
                // joins them with single spaces. This puts a folder name split by the shell back
                // together: "-arg1 D:\Log Files -arg2 trace" gives "D:\Log Files".
                if (args[i] == "-arg1")
                {
                    m_sDirLog = "";
                    for (int iArg = i + 1; iArg < args.Length; iArg++)
                    {
                        if (args[iArg].IndexOf("-arg") == 0)
                        {
                            break;
                        }
                        m_sDirLog += (m_sDirLog == "" ? "" : " ") + args[iArg];
                    }
                }
            }
            for (int i = 0; i < args.Length; i++)
            {
                // -arg2 turns trace mode on only when the next argument is "trace", in any letter
                // case. Any other word unchecks trace mode.
                if (args[i] == "-arg2")
                {
                    int iArg = i + 1;
                    if (iArg < args.Length)
                    {
                        checkBoxTrace.IsChecked = (args[iArg].ToLower() == "trace");
                    }
                }
            }
            for (int i = 0; i < args.Length; i++)
            {
                // -arg3 collects the start-up log path the same way -arg1 collects the folder,
                // stopping at the next "-arg" token.
                if (args[i] == "-arg3")
                {
                    for (int iArg = i + 1; iArg < args.Length; iArg++)
                    {
                        if (args[iArg].IndexOf("-arg") == 0)
                        {
                            break;
                        }
                        m_sFileLogStart += (m_sFileLogStart == "" ? "" : " ") + args[iArg];
                    }
                }
            }
            for (int i = 0; i < args.Length; i++)
            {
                // -arg4 gives the log type, 1 or 2 as in the open dialog. A non-numeric value
                // makes Convert.ToInt16 throw here.
                if (args[i] == "-arg4")
                {
                    int iArg = i + 1;
                    if (iArg < args.Length)
                    {
                        m_nTypeFileStart = Convert.ToInt16(args[iArg]);
                    }
                }
            }
            // The load is scheduled only when the type, the path and the file are all present. A 1
            // ms timer defers the load until the dispatcher runs, after the constructor has
            // returned.
            if (m_nTypeFileStart >= 0 && m_sFileLogStart != "" && File.Exists(m_sFileLogStart))
            {
                m_timerStartLoad.IsEnabled = true;
                m_timerStartLoad.Interval = TimeSpan.FromMilliseconds(1);
                m_timerStartLoad.Tick += new EventHandler(timerStartLoad_Tick);
            }
        }
        /// <summary>
        /// Runs once: the timer is disabled before loading, and the load resets the date pickers to
        /// the wide default range.
        /// </summary>
        private void timerStartLoad_Tick(object sender, EventArgs e)
        {
            m_timerStartLoad.IsEnabled = false;
            LoadFileLog(m_sFileLogStart, m_nTypeFileStart, true);
        }
        /// <summary>
        /// Trace-mode step: moves the end of the range to now and the start to the time window
        /// before it, then reloads the log from a copy. The copy, named m_sFileLog plus "0",
        /// alternates between ticks. A tick that finds the copy deletes it and skips loading; the
        /// next tick copies the log again and loads it. The data therefore refreshes on every
        /// second tick, and the original file is never read directly.
        /// </summary>
        private void timerPeriod_Tick(object sender, EventArgs e)
        {
            datePickerEnd.SelectedDate = DateTime.Now;
            timePickerEnd.Hours = DateTime.Now.Hour;
            timePickerEnd.Minutes = DateTime.Now.Minute;
            timePickerEnd.Seconds = DateTime.Now.Second;
            int iSecCount = 0;
            try
            {
                // The time window is in minutes. Text that cannot be parsed, or a window too long to
                // count in seconds, leaves a zero-length window.
                iSecCount = checked(Convert.ToInt32(textBoxTimeWindow.Text) * 60);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            // Splits the window into hours, minutes and seconds for the TimeSpan: 90 minutes gives
            // 5400 s, which is 1 h 30 min 0 s.
            int iHours = iSecCount / 3600;
            int iMinute = (iSecCount % 3600) / 60;
            int iSec = (iSecCount % 3600) % 60;
            DateTime date = DateTime.Now - new TimeSpan(iHours, iMinute, iSec);
            datePickerStart.SelectedDate = date;
            timePickerStart.Hours = date.Hour;
            timePickerStart.Minutes = date.Minute;
            timePickerStart.Seconds = date.Second;

            // The timer stays off while loading. Every early return below turns it back on, and
            // after a load DrawChart re-enables it while trace mode still applies.
            m_timerPeriod.IsEnabled = false;
            // Chart setup is enabled here; DrawChart disables it again whenever the timer runs.
            menuSetupCharts.IsEnabled = true;
            if (!File.Exists(m_sFileLog))
            {
                m_timerPeriod.IsEnabled = true;
                return;
            }

            if (File.Exists(m_sFileLog + "0"))
            {
                File.Delete(m_sFileLog + "0");
                m_timerPeriod.IsEnabled = true;
                return;
            }
            else
            {
                try
                {
                    // File.Copy does not overwrite, so the copy is made only after the check above
                    // found no earlier copy. A locked or forbidden file skips this tick.
                    File.Copy(m_sFileLog, m_sFileLog + "0");
                }
                catch (UnauthorizedAccessException)
                {
                    m_timerPeriod.IsEnabled = true;
                    return;
                }
                catch (IOException)
                {
                    m_timerPeriod.IsEnabled = true;
                    return;
                }
            }
            // The copy is loaded without resetting the date pickers, so the time window set above
            // is kept.
            LoadFileLog(m_sFileLog + "0", m_nTypeFile, false);
        }
        /// <summary>
        /// Validates the box recorded by the TextChanged handler once 3 s have passed.
        /// </summary>
        private void timerTextInput_Tick(object sender, EventArgs e)
        {
            UpdateTextBox(m_textBoxEditing);
        }
        /// <summary>
        /// Rebuilds every chart and register table in SetupChart from the given XML. It returns
        /// false, with the tables untouched, when the file is missing. A malformed file or
        /// attribute makes Load or Convert throw after the tables have already been cleared.
        /// </summary>
        private bool LoadDoc(string sFile)
        {
            if (!File.Exists(sFile))
            {
                return false;
            }
            // The static tables are cleared only after the file is found to exist, so a missing
            // config keeps the current charts.
            SetupChart.m_arCharts.Clear();
            SetupChart.m_arChartsName.Clear();
            SetupChart.m_arChartsUnit.Clear();
            SetupChart.m_arChartsVisible.Clear();
            SetupChart.m_arChartsColorR.Clear();
            SetupChart.m_arChartsColorG.Clear();
            SetupChart.m_arChartsColorB.Clear();

            SetupChart.m_mapRegToEnabled.Clear();
            SetupChart.m_mapRegToSigned.Clear();
            SetupChart.m_mapRegToScaleFactor.Clear();
            SetupChart.m_mapRegToOffset.Clear();
            SetupChart.m_mapRegToMIN.Clear();
            SetupChart.m_mapRegToMAX.Clear();
            SetupChart.m_mapRegToColorR.Clear();
            SetupChart.m_mapRegToColorG.Clear();
            SetupChart.m_mapRegToColorB.Clear();
            SetupChart.m_mapPairAddressRegisterToBitmasks.Clear();
            m_docConfig = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            m_docConfig.XmlResolver = null;
            m_docConfig.Load(sFile);
            XmlNodeList nodeList = m_docConfig.GetElementsByTagName("Chart");
            XmlNode node = null;
            // i walks all Chart elements, and n counts the enabled charts marked visible. Only the
            // first GetMaxChartVisible() enabled charts start visible; the rest are loaded hidden.
            for (int i = 0, n = 0; i < nodeList.Count; i++)
            {
                node = nodeList.Item(i);
                if (node == null)
                {
                    continue;
                }
                bool bAdd = false;
                for (int iAttr = 0; iAttr < node.Attributes.Count; iAttr++)
                {
                    // A chart is kept only when it has Enable="1". Other charts add nothing, and
                    // their registers are skipped because bAdd stays false.
                    if (node.Attributes[iAttr].Name == "Enable" && node.Attributes[iAttr].Value == "1")
                    {
                        if (n < GetMaxChartVisible())
                        {
                            SetupChart.m_arChartsVisible.Add(1);
                            n++;
                        }
                        else
                        {
                            SetupChart.m_arChartsVisible.Add(0);
                        }
                        // The chart tables are parallel ArrayLists read by index. Each kept chart
                        // therefore needs exactly one Type, Unit, ColorChartR, ColorChartG and
                        // ColorChartB; a missing one shifts every later chart's entries.
                        for (int iAttr_ = 0; iAttr_ < node.Attributes.Count; iAttr_++)
                        {
                            if (node.Attributes[iAttr_].Name == "Type")
                            {
                                // Each chart owns a map from register key to description.
                                // DrawChart and the CSV export walk these maps to find which
                                // registers belong to which chart.
                                Dictionary<uint, string> map = new Dictionary<uint, string>();
                                SetupChart.m_arCharts.Add(map);
                                SetupChart.m_arChartsName.Add(node.Attributes[iAttr_].Value);
                                bAdd = true;
                            }
                            else if (node.Attributes[iAttr_].Name == "Unit")
                            {
                                SetupChart.m_arChartsUnit.Add(node.Attributes[iAttr_].Value);
                            }
                            else if (node.Attributes[iAttr_].Name == "ColorChartR")
                            {
                                SetupChart.m_arChartsColorR.Add(Convert.ToByte(node.Attributes[iAttr_].Value));
                            }
                            else if (node.Attributes[iAttr_].Name == "ColorChartG")
                            {
                                SetupChart.m_arChartsColorG.Add(Convert.ToByte(node.Attributes[iAttr_].Value));
                            }
                            else if (node.Attributes[iAttr_].Name == "ColorChartB")
                            {
                                SetupChart.m_arChartsColorB.Add(Convert.ToByte(node.Attributes[iAttr_].Value));
                            }
                        }
                    }
                }
                // Register attributes are read in two passes. The first pass takes Num, Address
                // and Bitmask, which make up the key, so the second pass can use the key whatever
                // order the attributes appear in. Defaults are register 0, address 1 and bitmask
                // 255; LoadFileLog treats 255 as the whole register.
                for (int j = 0; bAdd && j < node.ChildNodes.Count; j++)
                {
                    XmlNode nodeReg = node.ChildNodes.Item(j);
                    if (nodeReg == null || nodeReg.Attributes.Count == 0)
                    {
                        continue;
                    }
                    // New registers go into the map of the chart just added, the last entry of
                    // m_arCharts.
                    Dictionary<uint, string> map = (Dictionary<uint, string>)SetupChart.m_arCharts[SetupChart.m_arCharts.Count - 1];
                    UInt16 iReg = 0;
                    UInt16 iAdd = 1;
                    UInt16 iBitmask = 255;
                    for (int iAttr = 0; nodeReg != null && iAttr < nodeReg.Attributes.Count; iAttr++)
                    {
                        if (nodeReg.Attributes[iAttr].Name == "Num")
                        {
                            iReg = (UInt16)Convert.ToInt32(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "Address")
                        {
                            iAdd = (UInt16)Convert.ToInt32(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "Bitmask")
                        {
                            iBitmask = (UInt16)Convert.ToInt32(nodeReg.Attributes[iAttr].Value);
                        }
                    }
                    // The bitmask list is keyed by address 0 and the register number. One register
                    // number therefore shares its list across all addresses, and LoadFileLog looks
                    // the list up with the same pair.
                    KeyValuePair<UInt16, UInt16> pair = new KeyValuePair<ushort, ushort>(0, iReg);
                    List<UInt16> listBitmask = SetupChart.m_mapPairAddressRegisterToBitmasks.ContainsKey(pair) ? SetupChart.m_mapPairAddressRegisterToBitmasks[pair] : new List<UInt16>();
                    // Each bitmask is recorded once per register. Masks 1 and 4 listed for
                    // register 10, even several times over, give the list [1, 4].
                    bool bContains = false;
                    for (int iM = 0; !bContains && iM < listBitmask.Count; iM++)
                    {
                        bContains = listBitmask[iM] == iBitmask;
                    }
                    if (!bContains)
                    {
                        listBitmask.Add(iBitmask);
                    }
                    if (!SetupChart.m_mapPairAddressRegisterToBitmasks.ContainsKey(pair))
                    {
                        SetupChart.m_mapPairAddressRegisterToBitmasks.Add(pair, listBitmask);
                    }
                    for (int iAttr = 0; nodeReg != null && iAttr < nodeReg.Attributes.Count; iAttr++)
                    {
                        if (nodeReg.Attributes[iAttr].Name == "Desc")
                        {
                            // A repeated key keeps the later description.
                            if (!map.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                map.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), nodeReg.Attributes[iAttr].Value);
                            }
                            else
                            {
                                map[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = nodeReg.Attributes[iAttr].Value;
                            }
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "Enabled")
                        {
                            // A register listed under several charts keeps the values of its last
                            // listing.
                            if (!SetupChart.m_mapRegToEnabled.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToEnabled.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), true);
                            }
                            SetupChart.m_mapRegToEnabled[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = nodeReg.Attributes[iAttr].Value == "1";
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "Signed")
                        {
                            if (!SetupChart.m_mapRegToSigned.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToSigned.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), true);
                            }
                            SetupChart.m_mapRegToSigned[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = nodeReg.Attributes[iAttr].Value == "1";
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "ScaleFactor")
                        {
                            if (!SetupChart.m_mapRegToScaleFactor.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToScaleFactor.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), Convert.ToDouble(nodeReg.Attributes[iAttr].Value));
                            }
                            SetupChart.m_mapRegToScaleFactor[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToDouble(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "Offset")
                        {
                            if (!SetupChart.m_mapRegToOffset.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToOffset.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), Convert.ToDouble(nodeReg.Attributes[iAttr].Value));
                            }
                            SetupChart.m_mapRegToOffset[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToDouble(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "MIN")
                        {
                            // MIN and MAX must be whole numbers; a fractional value such as "1.5"
                            // makes Convert.ToInt32 throw.
                            if (!SetupChart.m_mapRegToMIN.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToMIN.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), Convert.ToInt32(nodeReg.Attributes[iAttr].Value));
                            }
                            SetupChart.m_mapRegToMIN[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToInt32(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "MAX")
                        {
                            if (!SetupChart.m_mapRegToMAX.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                            {
                                SetupChart.m_mapRegToMAX.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), Convert.ToInt32(nodeReg.Attributes[iAttr].Value));
                            }
                            SetupChart.m_mapRegToMAX[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToInt32(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "ColorR")
                        {
                            // Colours are set through the indexer, which adds or replaces. As with
                            // the values above, a later listing wins.
                            SetupChart.m_mapRegToColorR[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToByte(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "ColorG")
                        {
                            SetupChart.m_mapRegToColorG[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToByte(nodeReg.Attributes[iAttr].Value);
                        }
                        else if (nodeReg.Attributes[iAttr].Name == "ColorB")
                        {
                            SetupChart.m_mapRegToColorB[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] = Convert.ToByte(nodeReg.Attributes[iAttr].Value);
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Replaces every child of the first log-process element with the charts and registers now
        /// held in SetupChart, then saves the document to sFile. Only the charts LoadDoc kept are
        /// written, each with Enable="1". Charts that were disabled in the file are therefore gone
        /// from it after a save.
        /// </summary>
        private bool SaveDoc(string sFile)
        {
            if (m_docConfig == null)
            {
                return false;
            }
            // The config must contain this element; without it Item(0) is null and the loop below
            // throws.
            XmlNode logNode = m_docConfig.GetElementsByTagName("TACLogProcess").Item(0);
            while (logNode.ChildNodes.Count > 0)
            {
                logNode.RemoveChild(logNode.ChildNodes[0]);
            }
            for (int i = 0; i < SetupChart.m_arCharts.Count; i++)
            {
                XmlElement chartElt = m_docConfig.CreateElement("Chart");
                XmlAttribute chartAttr = m_docConfig.CreateAttribute("Type");
                chartAttr.Value = (string)SetupChart.m_arChartsName[i];
                chartElt.Attributes.Append(chartAttr);
                chartAttr = m_docConfig.CreateAttribute("Unit");
                chartAttr.Value = (string)SetupChart.m_arChartsUnit[i];
                chartElt.Attributes.Append(chartAttr);
                chartAttr = m_docConfig.CreateAttribute("Enable");
                chartAttr.Value = "1";
                chartElt.Attributes.Append(chartAttr);
                chartAttr = m_docConfig.CreateAttribute("ColorChartR");
                chartAttr.Value = String.Format("{0}", (byte)SetupChart.m_arChartsColorR[i]);
                chartElt.Attributes.Append(chartAttr);
                chartAttr = m_docConfig.CreateAttribute("ColorChartG");
                chartAttr.Value = String.Format("{0}", (byte)SetupChart.m_arChartsColorG[i]);
                chartElt.Attributes.Append(chartAttr);
                chartAttr = m_docConfig.CreateAttribute("ColorChartB");
                chartAttr.Value = String.Format("{0}", (byte)SetupChart.m_arChartsColorB[i]);
                chartElt.Attributes.Append(chartAttr);
                logNode.AppendChild(chartElt);
                // The key is split as bitmask times 65536 plus register number: key 262154 gives
                // bitmask 4 and Num 10. No Address attribute is written, so the next LoadDoc gives
                // these registers the default address 1.
                foreach (KeyValuePair<uint, string> pair in (Dictionary<uint, string>)SetupChart.m_arCharts[i])
                {
                    XmlElement elt = m_docConfig.CreateElement("Register");
                    chartElt.AppendChild(elt);
                    ushort iBitmask = (ushort)(pair.Key / 65536);
                    XmlAttribute attr = m_docConfig.CreateAttribute("Num");
                    attr.Value = String.Format("{0}", (pair.Key % 65536));
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("Desc");
                    attr.Value = pair.Value;
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("Enabled");
                    // Missing entries fall back to disabled, unsigned, scale 1, offset 0 and the
                    // range -100000 to 100000. These are the same defaults LoadFileLog uses when
                    // reading values.
                    attr.Value = (SetupChart.m_mapRegToEnabled.ContainsKey(pair.Key) && SetupChart.m_mapRegToEnabled[pair.Key]) ? "1" : "0";
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("Signed");
                    attr.Value = (SetupChart.m_mapRegToSigned.ContainsKey(pair.Key) && SetupChart.m_mapRegToSigned[pair.Key]) ? "1" : "0";
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("ScaleFactor");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToScaleFactor.ContainsKey(pair.Key) ? SetupChart.m_mapRegToScaleFactor[pair.Key] : 1);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("Offset");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToOffset.ContainsKey(pair.Key) ? SetupChart.m_mapRegToOffset[pair.Key] : 0);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("MIN");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToMIN.ContainsKey(pair.Key) ? SetupChart.m_mapRegToMIN[pair.Key] : -100000);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("MAX");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToMAX.ContainsKey(pair.Key) ? SetupChart.m_mapRegToMAX[pair.Key] : 100000);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("ColorR");
                    // Colour lookups use the indexer, so every register in a chart needs colour
                    // entries; otherwise a KeyNotFoundException stops the save.
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToColorR[pair.Key]);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("ColorG");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToColorG[pair.Key]);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("ColorB");
                    attr.Value = String.Format("{0}", SetupChart.m_mapRegToColorB[pair.Key]);
                    elt.Attributes.Append(attr);
                    attr = m_docConfig.CreateAttribute("Bitmask");
                    attr.Value = String.Format("{0}", iBitmask);
                    elt.Attributes.Append(attr);
                }
            }
            m_docConfig.Save(sFile);
            return true;
        }
        private void menuOpenLog_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = m_sDirLog;
            dlg.Filter = "text files (*.txt)|*.txt|CSV files (*.CSV)|*.CSV";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            bool? bResult = dlg.ShowDialog();
            if ((bResult == true) && dlg.FileName != "")
            {
                // Filter index 1 (text) or 2 (CSV) becomes the log type passed to LoadFileLog.
                LoadFileLog(dlg.FileName, (short)dlg.FilterIndex, true);
            }
        }
        /// <summary>
        /// Reads a register log into the value and time maps, then redraws. Rows are matched
        /// against the bitmask lists and register settings from LoadDoc, so registers absent from
        /// the config are ignored. Exceptions other than the read errors caught inside are shown in
        /// a message box; the title is still updated and the chart still redrawn.
        /// </summary>
        private void LoadFileLog(string sFile, short nTypeFile, bool bUpdateTimes)
        {
            if (bUpdateTimes)
            {
                datePickerStart.SelectedDate = DateTime.Now - TimeSpan.FromDays(7200);
                datePickerEnd.SelectedDate = DateTime.Now;
            }
            // Both maps start empty, so a failed read draws nothing from the previous file.
            m_mapRegToVal = new Dictionary<uint, List<double>>();
            m_mapRegToTime = new Dictionary<uint, List<DateTime>>();
            try
            {
                using StreamReader sr = File.OpenText(sFile);
                // Type 1 splits columns on tabs, reads dates as day/month/year and takes the value
                // from column 2. Type 2 splits on ';', reads dates as day.month.year and takes the
                // value from column 1.
                char[] columnDelim = new char[] { '\t' };
                char[] spaceDelim = new char[] { ' ' };
                char[] dateDelim = new char[] { '/' };
                char[] colonDelim = new char[] { ':' };
                short nColumnValue = 2;
                if (nTypeFile == 2)
                {
                    columnDelim[0] = ';';
                    dateDelim[0] = '.';
                    nColumnValue = 1;
                }
                // lineDT holds the date and time tokens of the current timestamp, and bContinue is
                // true once a usable timestamp has been found. dtPrev and nCounter spread out
                // samples that share a timestamp.
                string[] lineDT = null;
                bool bContinue = false;
                DateTime dtPrev = DateTime.Now;
                short nCounter = 0;

                try
                {
                    while (sr.Peek() >= 0)
                    {
                        string sLine = "";
                        try
                        {
                            sLine = sr.ReadLine();
                        }
                        catch (IOException)
                        {

                        }
                        // sLine stays "" when ReadLine throws an IOException, so such a line is
                        // skipped as blank.
                        if (sLine.Trim() == "")
                        {
                            continue;
                        }
                        string[] lineColumns = sLine.Split(columnDelim);
                        // Rows whose first column is blank carry no register number and are
                        // skipped.
                        if (lineColumns.Length > 0 && lineColumns[0].Trim() == "")
                        {
                            continue;
                        }
                        // Type 2 files give the time on its own line before the rows it applies
                        // to, so every line is tested for a timestamp. Type 1 files look for a
                        // timestamp only until one is found, or until a bad date clears bContinue.
                        if (nTypeFile == 2 || !bContinue)
                        {
                            // A timestamp line has exactly two dots and at least two colons, with
                            // the last dot before the first colon, as in "dd.mm.yyyy hh:mm:ss".
                            // The line is split on spaces, and its last two tokens later serve as
                            // the date and time of the rows that follow.
                            if (sLine.Count(x => x.Equals('.')) == 2
                                && sLine.Count(x => x.Equals(':')) >= 2
                                && sLine.LastIndexOf('.') < sLine.IndexOf(':')
                                )
                            {
                                lineDT = sLine.Trim().Split(spaceDelim);
                                bContinue = (lineDT.Length >= 2);
                                // A type 1 file whose timestamp line holds no tab is read as type
                                // 2 from here on. The switched type is stored in m_nTypeFile after
                                // the read.
                                if (nTypeFile != 2 && sLine.IndexOf('\t') < 0)
                                {
                                    columnDelim[0] = ';';
                                    dateDelim[0] = '.';
                                    nColumnValue = 1;
                                    nTypeFile = 2;
                                }
                                // A trailing ';' is cut from the time token so that its last field
                                // parses as a number.
                                if (bContinue && lineDT[lineDT.Length - 1].IndexOf(';') == lineDT[lineDT.Length - 1].Length - 1)
                                {
                                    lineDT[lineDT.Length - 1] = lineDT[lineDT.Length - 1].Substring(0, lineDT[lineDT.Length - 1].Length - 1);
                                }
                                continue;
                            }
                            else if (!bContinue)
                            {
                                continue;
                            }
                        }
                        // Type 1 rows carry their own date and time in column 4, and rows with
                        // fewer than five columns are skipped.
                        if (nTypeFile != 2)
                        {
                            if (lineColumns.Length < 5)
                            {
                                continue;
                            }
                            lineDT = lineColumns[4].Split(spaceDelim);
                            bContinue = true;
                        }
                        UInt16 iReg = 0;
                        UInt16 iAdd = 1;
                        int iVal = 0;
                        try
                        {
                            // Column 0 is the register number. Only type 1 rows with more than
                            // three columns give an address, in column 3; all other rows use
                            // address 1, matching LoadDoc's default.
                            iReg = (UInt16)Convert.ToInt32(lineColumns[0]);
                            iAdd = nTypeFile == 1 && lineColumns.Length > 3 ? (UInt16)Convert.ToInt32(lineColumns[3]) : iAdd;
                        }
                        catch (FormatException e)
                        {
                            MessageBox.Show("The file could not be read: " + e.Message);
                        }
                        // A register not in the config has no bitmask list and is skipped.
                        // Otherwise the raw value is read once per mask.
                        List<UInt16> listBitmask = SetupChart.m_mapPairAddressRegisterToBitmasks.ContainsKey(new KeyValuePair<UInt16, UInt16>(0, iReg)) ? SetupChart.m_mapPairAddressRegisterToBitmasks[new KeyValuePair<UInt16, UInt16>(0, iReg)] : null;
                        for (int i = 0; listBitmask != null && i < listBitmask.Count; i++)
                        {
                            UInt16 iBitmask = listBitmask[i];
                            bool bSigned = SetupChart.m_mapRegToSigned.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToSigned[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : false;
                            bool bEnabled = SetupChart.m_mapRegToEnabled.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToEnabled[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : false;
                            // An empty value column counts as 0. Unsigned registers keep 0 to
                            // 65535, while signed ones are narrowed to Int16 by the cast, so 65535
                            // reads as -1.
                            iVal = lineColumns[nColumnValue] == "" ? 0 : (!bSigned ? (UInt16)Convert.ToInt32(lineColumns[nColumnValue]) : (Int16)Convert.ToInt32(lineColumns[nColumnValue]));
                            if (!bEnabled)
                            {
                                continue;
                            }
                            // The last two timestamp tokens are the date and the time. The date
                            // splits into day, month and year; the time splits into hours,
                            // minutes, seconds and optional milliseconds.
                            string[] lineD = lineDT[lineDT.Length - 2].Trim().Split(dateDelim);
                            string[] lineT = lineDT[lineDT.Length - 1].Trim().Split(colonDelim);
                            DateTime dt = DateTime.Now;

                            try
                            {
                                dt = new DateTime(Convert.ToInt32(lineD[2]), Convert.ToInt32(lineD[1]), Convert.ToInt32(lineD[0]), Convert.ToInt32(lineT[0]), Convert.ToInt32(lineT[1]), Convert.ToInt32(lineT[2]));
                                if (lineT.Length > 3)
                                {
                                    dt = dt.AddMilliseconds(Convert.ToInt32(lineT[3]));
                                }
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                bContinue = false;
                                continue;
                            }
                            // Equal timestamps are spread by milliseconds. Three samples in the
                            // same second get t, t and t + 1 ms, because the counter is read
                            // before it is incremented and restarts at 0 on each new time. dtPrev
                            // keeps the unshifted time, so later equal timestamps still match.
                            if (dtPrev == dt)
                            {
                                dt = dt.AddMilliseconds(nCounter++);
                            }
                            else
                            {
                                dtPrev = dt;
                                nCounter = 0;
                            }
                            // The sample is stored under its key for the first chart that lists
                            // the key. The break stops it being added twice, and any other chart
                            // listing the same key reads the same lists.
                            for (int k = 0; k < SetupChart.m_arCharts.Count; k++)
                            {
                                if (((Dictionary<uint, string>)SetupChart.m_arCharts[k]).ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                                {
                                    List<double> listVal = null;
                                    List<DateTime> listTime = null;
                                    if (!m_mapRegToVal.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)))
                                    {
                                        listVal = new List<double>();
                                        listTime = new List<DateTime>();
                                        m_mapRegToVal.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), listVal);
                                        m_mapRegToTime.Add(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask), listTime);
                                    }
                                    else
                                    {
                                        listVal = m_mapRegToVal[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)];
                                        listTime = m_mapRegToTime[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)];
                                    }
                                    double dScale = SetupChart.m_mapRegToScaleFactor.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToScaleFactor[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : 1;
                                    double dOffset = SetupChart.m_mapRegToOffset.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToOffset[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : 0;
                                    int iMin = SetupChart.m_mapRegToMIN.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToMIN[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : -100000;
                                    int iMax = SetupChart.m_mapRegToMAX.ContainsKey(SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)) ? SetupChart.m_mapRegToMAX[SetupChart.GetKeyForRecVal(iAdd, iReg, iBitmask)] : 100000;
                                    // A mask other than 255 turns the value into a 0/1 flag: value
                                    // 12 with mask 4 gives 1, and with mask 1 gives 0.
                                    if (iBitmask != 255)
                                    {
                                        iVal = (iVal & iBitmask) > 0 ? 1 : 0;
                                    }
                                    // The scaled value is offset + raw × scale, kept only within
                                    // MIN to MAX inclusive. Raw 250 with scale 0.1 and offset -5
                                    // gives 20.
                                    if (dOffset + iVal * dScale >= iMin && dOffset + iVal * dScale <= iMax)
                                    {
                                        listVal.Add(dOffset + iVal * dScale);
                                        listTime.Add(dt);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {

                }
                // A name ending in "0" loses that character, so after a trace reload m_sFileLog
                // still names the log rather than its copy.
                m_sFileLog = sFile.LastIndexOf("0") == sFile.Length - 1 ? sFile.Substring(0, sFile.Length - 1) : sFile;
                m_nTypeFile = nTypeFile;
            }
            catch (Exception e)
            {
                MessageBox.Show("The file could not be read: " + e.Message);
            }
            Title = m_sTitleOrg + " - " + m_sFileLog;
            DrawChart();
        }
        /// <summary>
        /// Clears the canvas and lays out one row per chart. Hidden charts get only their
        /// visibility checkbox; visible ones get a coloured header panel, a plot area, value and
        /// time marks, one polyline per register and a legend. It also keeps the timer and control
        /// states in step with trace mode. After drawing, it moves the date and time pickers to the
        /// span of the data drawn. Nothing is cleared or drawn when no samples are loaded.
        /// </summary>
        private void DrawChart()
        {
            // Trace mode runs the timer unless the period is "0", and chart setup is locked while
            // the timer runs.
            m_timerPeriod.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";
            menuSetupCharts.IsEnabled = !m_timerPeriod.IsEnabled;

            if (m_mapRegToVal.Count == 0)
            {
                return;
            }
            // nSec is the sample period: later, any point less than nSec seconds after the last
            // plotted point of its register is skipped. Non-numeric text keeps 600. A number
            // beyond the UInt16 range or above 36000 resets the box to 600.
            int nSec = 600;
            try
            {
                nSec = Convert.ToUInt16(textBoxPeriodic.Text);
            }
            catch (FormatException) { }
            catch (OverflowException) { nSec = -1; }
            if (nSec < 0 || nSec > 36000)
            {
                nSec = 600;
                textBoxPeriodic.Text = string.Format("{0}", nSec);
            }

            datePickerStart.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
            datePickerEnd.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
            timePickerStart.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
            timePickerEnd.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
            buttonBuild.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
            textBoxTimeWindow.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";

            m_mapPointGraphToData.Clear();
            Graph.Children.Clear();
            // CHARTHEIGHT is the running top edge on the canvas: 5 before the first row and 16
            // before each later one, plus the height of each visible panel.
            int CHARTHEIGHT = 0;
            bool bEntriesVisible = false;
            DateTime dtStart = new DateTime(datePickerStart.SelectedDate.Value.Year, datePickerStart.SelectedDate.Value.Month,
                datePickerStart.SelectedDate.Value.Day, timePickerStart.Hours, timePickerStart.Minutes, timePickerStart.Seconds);
            DateTime dtEnd = new DateTime(datePickerEnd.SelectedDate.Value.Year, datePickerEnd.SelectedDate.Value.Month, datePickerEnd.SelectedDate.Value.Day,
                timePickerEnd.Hours, timePickerEnd.Minutes, timePickerEnd.Seconds);
            // Overall span of the data drawn. The starting values are reversed (the minimum starts
            // at now, the maximum 7200 days ago), so any sample narrows them.
            DateTime dtMinGlobal = DateTime.Now;
            DateTime dtMaxGlobal = DateTime.Now - TimeSpan.FromDays(7200);
            short iNumVisibleCharts = 0;
            short iHeightRow = 16;
            // Visible charts share the height left over after the hidden rows.
            for (short i = 0; i < SetupChart.m_arCharts.Count; i++)
            {
                iNumVisibleCharts = (int)SetupChart.m_arChartsVisible[i] == 1 ? (short)(iNumVisibleCharts + 1) : iNumVisibleCharts;
            }
            for (short i = 0; i < SetupChart.m_arCharts.Count; i++)
            {
                CHARTHEIGHT += i <= 0 ? 5 : iHeightRow;
                Color color = new Color();
                // The header text colour is each chart colour channel minus 100, cast to byte: a
                // channel of 150 gives 50.
                color.R = (byte)((byte)SetupChart.m_arChartsColorR[i] - 100) >= 0 ? (byte)((byte)SetupChart.m_arChartsColorR[i] - 100) : (byte)(255 - (byte)SetupChart.m_arChartsColorR[i] - 100);
                color.G = (byte)((byte)SetupChart.m_arChartsColorG[i] - 100) >= 0 ? (byte)((byte)SetupChart.m_arChartsColorG[i] - 100) : (byte)(255 - (byte)SetupChart.m_arChartsColorG[i] - 100);
                color.B = (byte)((byte)SetupChart.m_arChartsColorB[i] - 100) >= 0 ? (byte)((byte)SetupChart.m_arChartsColorB[i] - 100) : (byte)(255 - (byte)SetupChart.m_arChartsColorB[i] - 100);
                color.A = 255;

                CheckBox checkBox = new CheckBox();
                // With a single chart its checkbox is disabled. checkBoxVisible_Click also refuses
                // to hide the last visible chart.
                checkBox.IsEnabled = SetupChart.m_arCharts.Count > 1;
                checkBox.FlowDirection = System.Windows.FlowDirection.RightToLeft;
                checkBox.Foreground = new SolidColorBrush(color);
                checkBox.IsChecked = (int)SetupChart.m_arChartsVisible[i] == 1;
                // The tag carries the chart index as a short, which checkBoxVisible_Click unboxes.
                checkBox.Tag = i;
                if ((string)SetupChart.m_arChartsUnit[i] != "")
                {
                    checkBox.Content = string.Format("{0} [{1}] - Visible", (string)SetupChart.m_arChartsName[i], (string)SetupChart.m_arChartsUnit[i]);
                }
                else
                {
                    checkBox.Content = string.Format("{0} - Visible", (string)SetupChart.m_arChartsName[i]);
                }
                checkBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                checkBox.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                checkBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                checkBox.Width = 400;
                checkBox.Height = iHeightRow;
                checkBox.Click += new System.Windows.RoutedEventHandler(checkBoxVisible_Click);
                Canvas.SetTop(checkBox, CHARTHEIGHT);
                // The checkbox sits at the right edge. For a hidden chart it is the only thing
                // drawn in the row.
                Canvas.SetLeft(checkBox, Graph.ActualWidth - checkBox.Width - 10);
                if (checkBox.IsChecked==false)
                {
                    Graph.Children.Add(checkBox);
                }
                else
                {
                    // Map for data-point to message
                    Dictionary<uint, string> map = (Dictionary<uint, string>)SetupChart.m_arCharts[i];
                    // Chart-header-rectangle
                    Rectangle rectangle = new Rectangle();
                    rectangle.Width = Graph.ActualWidth - 10;
                    // Panel height is the canvas height minus two rows per hidden chart, shared
                    // among the visible charts, minus one row. A canvas 1000 high with three
                    // charts, two of them visible, gives (1000 - 32) / 2 - 16 = 468.
                    rectangle.Height = (Graph.ActualHeight - (SetupChart.m_arCharts.Count - iNumVisibleCharts) * 2 * iHeightRow) / (iNumVisibleCharts) - iHeightRow;
                    int iTop = CHARTHEIGHT;
                    int iLeft = 5;
                    Canvas.SetTop(rectangle, iTop);
                    Canvas.SetLeft(rectangle, iLeft);
                    Color rectColor = new Color();
                    rectColor.A = 255;
                    rectColor.R = (byte)SetupChart.m_arChartsColorR[i];
                    rectColor.G = (byte)SetupChart.m_arChartsColorG[i];
                    rectColor.B = (byte)SetupChart.m_arChartsColorB[i];
                    rectangle.Fill = new SolidColorBrush(rectColor);
                    Graph.Children.Add(rectangle);
                    // Chart-Header-Label
                    int LEFT_LABEL_WIDTH_PIX = 160;
                    int SMALL_COL_WIDTH = 40;
                    Label labelHeader = new Label();
                    if ((string)SetupChart.m_arChartsUnit[i] != "")
                    {
                        labelHeader.Content = string.Format("{0} [{1}]", (string)SetupChart.m_arChartsName[i], (string)SetupChart.m_arChartsUnit[i]);
                    }
                    else
                    {
                        labelHeader.Content = string.Format("{0}", (string)SetupChart.m_arChartsName[i]);
                    }
                    labelHeader.FontSize = 24;
                    labelHeader.Height = 2 * SMALL_COL_WIDTH - 10;
                    labelHeader.Width = rectangle.Width - 10;
                    labelHeader.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                    labelHeader.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                    labelHeader.Foreground = new SolidColorBrush(color);
                    Canvas.SetTop(labelHeader, iTop + 5);
                    Canvas.SetLeft(labelHeader, iLeft + 5);
                    Graph.Children.Add(labelHeader);
                    // Chart-Graph-Rectangle
                    Rectangle rectangleChart = new Rectangle();
                    rectangleChart.Stroke = System.Windows.Media.Brushes.SlateGray;
                    rectangleChart.StrokeThickness = 0.25;
                    // The plot area leaves 160 on each side for value labels and the legend, and
                    // 120 in height for the header and time labels. It never shrinks below 10.
                    rectangleChart.Width = Math.Max(10, rectangle.Width - 2 * LEFT_LABEL_WIDTH_PIX);
                    rectangleChart.Height = Math.Max(10, rectangle.Height - 3 * SMALL_COL_WIDTH);
                    int iTopC = iTop + 2 * SMALL_COL_WIDTH;
                    int iLeftC = iLeft + LEFT_LABEL_WIDTH_PIX;
                    Canvas.SetTop(rectangleChart, iTopC);
                    Canvas.SetLeft(rectangleChart, iLeftC);
                    Graph.Children.Add(rectangleChart);
                    // Row-Marks
                    CHARTHEIGHT += (int)(rectangle.Height);
                    int iLeftRangeC = 0;
                    int iRightRangeC = (int)(rectangleChart.Width) - iLeftRangeC;
                    int iTopRangeC = 0;
                    int iBottomRangeC = (int)(rectangleChart.Height) - iTopRangeC;
                    Polyline poly = null;
                    // dMin starts at 100000 and dMax at 1, so the value range always reaches up to
                    // at least 1 and down to at most 100000. Only samples inside the picker range
                    // count.
                    double dMin = 100000, dMax = 1;
                    DateTime dtMin = DateTime.Now, dtMax = DateTime.Now - TimeSpan.FromDays(7200);
                    // bEntries records whether the chart has any data at all, even outside the
                    // range. A chart without data gets no marks or lines.
                    bool bEntries = false;
                    foreach (KeyValuePair<uint, string> pair in map)
                    {
                        if (m_mapRegToVal.ContainsKey(pair.Key) && m_mapRegToTime.ContainsKey(pair.Key))
                        {
                            List<double> listV = m_mapRegToVal[pair.Key];
                            List<DateTime> listT = m_mapRegToTime[pair.Key];
                            if (listV == null || listT == null || listV.Count == 0 || listT.Count == 0)
                            {
                                continue;
                            }
                            bEntries = true;
                            for (int iRec = 0; iRec < listV.Count && iRec < listT.Count; iRec++)
                            {
                                if (listT[iRec] < dtStart || listT[iRec] > dtEnd)
                                {
                                    continue;
                                }
                                dMin = dMin > listV[iRec] ? listV[iRec] : dMin;
                                dMax = dMax < listV[iRec] ? listV[iRec] : dMax;
                                dtMin = dtMin > listT[iRec] ? listT[iRec] : dtMin;
                                dtMax = dtMax < listT[iRec] ? listT[iRec] : dtMax;
                            }
                        }
                    }
                    // The checkbox is added after the panel, so the canvas draws it on top of the
                    // panel.
                    Graph.Children.Add(checkBox);
                    if (!bEntries)
                    {
                        continue;
                    }
                    // RowMarks
                    if (dMax != 0 || dMin != 0)
                    {
                        int iRow = 0, iRows = 6;
                        // A range lying wholly below zero is flipped to positive for the search
                        // and flipped back afterwards.
                        int nSign = Math.Sign(dMax) < 0 && Math.Sign(dMin) < 0 ? -1 : 1;
                        double dActualMax = dMax = nSign * dMax;
                        double dActualMin = dMin = nSign * dMin;
                        int iRowGCD = -1;
                        while (iRow == 0 && iRows > 0)
                        {
                            iRow = (int)(0.5 + (dMax - Math.Min(0, dMin)) / iRows--);
                            if (iRow == 0)
                            {
                                break;
                            }
                            iRowGCD = iRowGCD < 0 ? iRow : iRowGCD;
                            if (iRows == 0 || (int)(0.5 + dMax + Math.Min(0, dMin)) % iRow > 0)
                            {
                                iRow = 0;
                            }
                        }
                        if (iRow == 0)
                        {
                            iRows = iRowGCD > 0 ? 6 : 1;
                            iRow = iRowGCD > 0 ? iRowGCD : 1;
                        }
                        dMax = Math.Min(0, dMin) + iRow * ++iRows;
                        iRow = (int)(0.5 + (dMax + Math.Min(0, dMin)) / iRows);
                        string sRow = string.Format("{0}", iRow);
                        int nRowMultiple = 1;
                        for (short iIndex = 1; iIndex < sRow.Length; iIndex++)
                        {
                            nRowMultiple *= 10;
                        }
                        iRow = nRowMultiple * 10 - iRow < iRow - nRowMultiple ? nRowMultiple * 10 : iRow <= 1 || nRowMultiple * 2 - iRow < iRow - nRowMultiple / 2 ? nRowMultiple * 2 : nRowMultiple / 2;
                        // Counts whole steps from zero up to the largest value and from zero down
                        // to the smallest. Together they give the number of rows.
                        int iDms = 0;
                        while (iRow * iDms < dActualMax)
                        {
                            iDms++;
                        }
                        dMax = iRow * iDms;
                        int iDmsMin = 0;
                        while (dActualMin < 0 && iRow * iDmsMin < -dActualMin)
                        {
                            iDmsMin++;
                        }
                        dMin = iRow * iDmsMin * Math.Sign(dMin);
                        iRows = Math.Max(1, iDms + iDmsMin);
                        iRow = nSign * (int)(0.5 + (dMax - dMin) / iRows);
                        dMax = nSign * dMax;
                        dMin = nSign * dMin;
                        // Grid lines are drawn only between the borders, since the lowest and
                        // highest levels coincide with the plot frame. Every level, border ones
                        // included, gets a label left of the plot area.
                        for (short i2 = 0; i2 <= iRows; i2++)
                        {
                            if (i2 > 0 && i2 < iRows)
                            {
                                poly = new Polyline();
                                poly.Stroke = new SolidColorBrush(color);
                                poly.StrokeThickness = 0.25;
                                poly.Points.Add(new Point(iLeftC + iLeftRangeC, iTopC + rectangleChart.Height - (iTopRangeC + (iBottomRangeC - iTopRangeC) * (dMin + i2 * iRow - dMin) / (dMax - dMin))));
                                poly.Points.Add(new Point(iLeftC + iRightRangeC, iTopC + rectangleChart.Height - (iTopRangeC + (iBottomRangeC - iTopRangeC) * (dMin + i2 * iRow - dMin) / (dMax - dMin))));
                                Graph.Children.Add(poly);
                            }
                            Label label = new Label();
                            label.Content = (dMin % 100 != 0) ? string.Format("{0}", dMin + i2 * iRow) : string.Format("{0:0.00}", dMin + i2 * iRow);
                            label.Height = 32;
                            label.Width = LEFT_LABEL_WIDTH_PIX - 10;
                            label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                            label.Foreground = new SolidColorBrush(color);
                            // The vertical position maps a value linearly, from dMin at the bottom
                            // to dMax at the top of the plot area.
                            Canvas.SetTop(label, iTopC + rectangleChart.Height - label.Height / 2 - (iTopRangeC + (iBottomRangeC - iTopRangeC) * (dMin + i2 * iRow - dMin) / (dMax - dMin)));
                            Canvas.SetLeft(label, iLeftC + iLeftRangeC - label.Width);
                            Graph.Children.Add(label);
                        }
                        // Column-Marks
                        iRow = 0; iRows = 6;
                        iRowGCD = -1;
                        while (iRow == 0 && iRows > 0)
                        {
                            iRow = (int)(0.5 + (dtMax - dtMin).TotalSeconds / iRows--);
                            iRowGCD = iRowGCD < 0 ? iRow : iRowGCD;
                            if (iRows == 0 || (dtMax - dtMin).TotalSeconds % iRow > 0)
                            {
                                iRow = 0;
                            }
                        }
                        if (iRow == 0)
                        {
                            iRow = iRowGCD;
                            iRows = 5;
                        }
                        iRows++;
                        int iRowMax = iRow * iRows;
                        int iHourMax = iRowMax / 3600;
                        int iMinMax = (iRowMax % 3600) / 60;
                        int iSecMax = (iRowMax % 3600) % 60;
                        TimeSpan tsMax = new TimeSpan(iHourMax, iMinMax, iSecMax);
                        iRow = (int)(0.5 + iRowMax / iRows);
                        for (short i2 = 0; i2 <= iRows; i2++)
                        {
                            iRowMax = i2 * iRow;
                            iHourMax = iRowMax / 3600;
                            iMinMax = (iRowMax % 3600) / 60;
                            iSecMax = (iRowMax % 3600) % 60;
                            tsMax = new TimeSpan(iHourMax, iMinMax, iSecMax);
                            if (i2 > 0 && i2 < iRows)
                            {
                                poly = new Polyline();
                                poly.Stroke = new SolidColorBrush(color);
                                poly.StrokeThickness = 0.25;
                                // The horizontal position maps a time linearly, from dtMin at the
                                // left edge to dtMax at the right edge.
                                poly.Points.Add(new Point(iLeftC + iLeftRangeC + (iRightRangeC - iLeftRangeC) * (dtMin + tsMax - dtMin).TotalSeconds / (dtMax - dtMin).TotalSeconds, iTopC + rectangleChart.Height - iBottomRangeC));
                                poly.Points.Add(new Point(iLeftC + iLeftRangeC + (iRightRangeC - iLeftRangeC) * (dtMin + tsMax - dtMin).TotalSeconds / (dtMax - dtMin).TotalSeconds, iTopC + rectangleChart.Height - iTopRangeC));
                                Graph.Children.Add(poly);
                            }
                            Label label = new Label();
                            label.Content = string.Format("{0}", dtMin + tsMax);
                            label.Height = 32;
                            label.Width = LEFT_LABEL_WIDTH_PIX - 10;
                            label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                            label.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                            label.Foreground = new SolidColorBrush(color);
                            Canvas.SetTop(label, iTopC + rectangleChart.Height + 5);
                            Canvas.SetLeft(label, iLeftC + iLeftRangeC - label.Width / 2 + (iLeftRangeC + (iRightRangeC - iLeftRangeC) * (dtMin + tsMax - dtMin).TotalSeconds / (dtMax - dtMin).TotalSeconds));
                            Graph.Children.Add(label);
                        }
                        // The spans of all drawn charts are merged for the picker update that
                        // follows the loop.
                        dtMinGlobal = dtMinGlobal > dtMin ? dtMin : dtMinGlobal;
                        dtMaxGlobal = dtMaxGlobal < dtMax ? dtMax : dtMaxGlobal;
                        // LEGEND
                        short iEntryMessage = 0;
                        foreach (KeyValuePair<uint, string> pair in map)
                        {
                            if (m_mapRegToVal.ContainsKey(pair.Key) && m_mapRegToTime.ContainsKey(pair.Key))
                            {
                                List<double> listV = m_mapRegToVal[pair.Key];
                                List<DateTime> listT = m_mapRegToTime[pair.Key];
                                if (listV == null || listT == null)
                                {
                                    continue;
                                }
                                bEntriesVisible = true;
                                poly = new Polyline();
                                double dMinReg = 100000, dMaxReg = -100000;
                                // dtMinReg starts 30000 s before the first sample, so with a
                                // period of up to 30000 s the first sample in range is plotted.
                                DateTime dtMinReg = listT.Count > 0 ? listT[0] - new TimeSpan(0, 0, 30000) : DateTime.Now;
                                for (int iRec = 0; iRec < listV.Count && iRec < listT.Count; iRec++)
                                {
                                    if (listT[iRec] < dtMin || listT[iRec] > dtMax)
                                    {
                                        continue;
                                    }
                                    // Decimation skips any sample less than nSec seconds after the
                                    // last plotted one. With nSec 600 and samples every 300 s,
                                    // every second sample is drawn.
                                    if ((listT[iRec] - dtMinReg).TotalSeconds >= 0 && (listT[iRec] - dtMinReg).TotalSeconds < nSec)
                                    {
                                        continue;
                                    }
                                    dtMinReg = listT[iRec];
                                    poly.Points.Add(new Point(iLeftC + iLeftRangeC + (iRightRangeC - iLeftRangeC) * (listT[iRec] - dtMin).TotalSeconds / (dtMax - dtMin).TotalSeconds, iTopC + rectangleChart.Height - (iTopRangeC + (iBottomRangeC - iTopRangeC) * (listV[iRec] - dMin) / (dMax - dMin))));
                                    dMinReg = dMinReg > listV[iRec] ? listV[iRec] : dMinReg;
                                    dMaxReg = dMaxReg < listV[iRec] ? listV[iRec] : dMaxReg;
                                    // Only the first sample landing on a given canvas point keeps
                                    // its tooltip text.
                                    if (!m_mapPointGraphToData.ContainsKey(poly.Points[poly.Points.Count - 1]))
                                    {
                                        // Tooltip text holds the register description, the value
                                        // and the time as day/month/year h:m:s without padding.
                                        string sT = string.Format("{0}/{1}/{2} {3}:{4}:{5}", listT[iRec].Day, listT[iRec].Month, listT[iRec].Year, listT[iRec].Hour, listT[iRec].Minute, listT[iRec].Second);
                                        m_mapPointGraphToData.Add(poly.Points[poly.Points.Count - 1],
                                        listV[iRec] % 100 == 0 ? string.Format("{0}\r\nValue={1}\r\nTime={2}", pair.Value, listV[iRec], sT)
                                        : string.Format("{0}\r\nValue={1:0.00}\r\nTime={2:0.00}", pair.Value, listV[iRec], sT));
                                        // The tooltip map is capped near 999999 entries, shared
                                        // among the chart's registers. With four registers, a
                                        // polyline stops adding points once the map holds more
                                        // than 249999 entries.
                                        if (m_mapPointGraphToData.Count > 999999 / map.Count)
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (m_mapPointGraphToData.Count > 999999)
                                {
                                    break;
                                }
                                Color colorReg = new Color();
                                colorReg.R = SetupChart.m_mapRegToColorR[pair.Key];
                                colorReg.G = SetupChart.m_mapRegToColorG[pair.Key];
                                colorReg.B = SetupChart.m_mapRegToColorB[pair.Key];
                                colorReg.A = 0xff;
                                poly.Stroke = new SolidColorBrush(colorReg);
                                poly.StrokeThickness = 1;
                                Graph.Children.Add(poly);

                                // Each point of this line that has tooltip text gets the
                                // register's plotted minimum and maximum appended.
                                foreach (Point point in poly.Points)
                                {
                                    if (m_mapPointGraphToData.ContainsKey(point))
                                    {
                                        m_mapPointGraphToData[point] += string.Format("{0}",
                                        dMinReg % 100 == 0 && dMaxReg % 100 == 0 ? string.Format("\r\nMIN={0} ; MAX={1}", dMinReg, dMaxReg)
                                        : string.Format("\r\nMIN={0:0.00} ; MAX={1:0.00}", dMinReg, dMaxReg));
                                    }
                                }
                                poly = new Polyline();
                                poly.Stroke = new SolidColorBrush(colorReg);
                                poly.StrokeThickness = 1;
                                int ROW_END_WIDTH = 24;
                                int ROW_END_MARGIN = 20;
                                // Legend rows start below the panel's checkbox and header row. The
                                // panel top is CHARTHEIGHT minus the panel height, because
                                // CHARTHEIGHT was advanced earlier.
                                int y = CHARTHEIGHT - (int)rectangle.Height + (int)checkBox.Height + iHeightRow + 10 + iEntryMessage * ROW_END_WIDTH;
                                int iX1 = (int)(iLeftC + rectangleChart.Width + ROW_END_MARGIN);
                                int iX2 = (int)(iX1 + LEFT_LABEL_WIDTH_PIX - 2 * ROW_END_MARGIN);
                                poly.Points.Add(new Point(iX1, y));
                                poly.Points.Add(new Point(iX2, y));
                                Graph.Children.Add(poly);
                                Label label = new Label();
                                label.Content = pair.Value;
                                label.Height = 32;
                                label.Width = LEFT_LABEL_WIDTH_PIX - 2 * ROW_END_MARGIN;
                                label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                                label.VerticalContentAlignment = System.Windows.VerticalAlignment.Bottom;
                                label.Foreground = new SolidColorBrush(color);
                                Canvas.SetTop(label, y - label.Height);
                                Canvas.SetLeft(label, iX1);
                                Graph.Children.Add(label);
                                iEntryMessage++;
                            }
                        }
                    }

                }
            }
            // The pickers move to the combined span drawn, and later redraws use that narrower
            // range.
            if (bEntriesVisible)
            {
                datePickerStart.SelectedDate = dtMinGlobal;
                datePickerEnd.SelectedDate = dtMaxGlobal;
                timePickerStart.Hours = dtMinGlobal.Hour;
                timePickerStart.Minutes = dtMinGlobal.Minute;
                timePickerStart.Seconds = dtMinGlobal.Second;
                timePickerEnd.Hours = dtMaxGlobal.Hour;
                timePickerEnd.Minutes = dtMaxGlobal.Minute;
                timePickerEnd.Seconds = dtMaxGlobal.Second;
            }
            // The intro panel shows only while the canvas is empty.
            gridIntro.Visibility = Graph.Children.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Layout depends on the canvas size, so every resize rebuilds the whole drawing.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawChart();
        }
        private void buttonBuild_Click(object sender, RoutedEventArgs e)
        {
            DrawChart();
        }
        /// <summary>
        /// Shows or hides one chart, keeping between 1 and GetMaxChartVisible() charts visible. A
        /// click that would break this limit is undone by flipping the checkbox back.
        /// </summary>
        private void checkBoxVisible_Click(object sender, RoutedEventArgs e)
        {
            if (sender.GetType().Name == "CheckBox")
            {
                CheckBox checkBox = (CheckBox)sender;
                if ((short)checkBox.Tag < SetupChart.m_arChartsVisible.Count)
                {
                    bool bChecked = (bool)checkBox.IsChecked;
                    short iNumChecked = 0;
                    for (int i = 0; i < SetupChart.m_arChartsVisible.Count; i++)
                    {
                        iNumChecked = (int)SetupChart.m_arChartsVisible[i] == 1 ? (short)(iNumChecked + 1) : iNumChecked;
                    }
                    if ((bChecked == true && iNumChecked >= GetMaxChartVisible()) || (bChecked == false && iNumChecked <= 1))
                    {
                        checkBox.IsChecked = checkBox.IsChecked == false;
                        return;
                    }
                    SetupChart.m_arChartsVisible[(short)checkBox.Tag] = bChecked ? 1 : 0;
                    DrawChart();
                }
            }
        }
        /// <summary>
        /// Returns the smallest count that leaves at most 400 units of canvas height per chart:
        /// height 1000 gives 3, and height 400 or less gives 1.
        /// </summary>
        private short GetMaxChartVisible()
        {
            short i = 1;
            for (; Graph.ActualHeight / i > 400; i++);
            return i;
        }
        /// <summary>
        /// Print preparation runs one step per tick. Each tick captures the canvas drawn on the
        /// previous tick, then shows only the next chart and redraws. The first tick, at index -1,
        /// captures nothing. After the last chart is captured the index returns to -1, and Print
        /// starts paging, with printDoc_PrintPage reading the index from -1 again.
        /// </summary>
        private void timerPrint_Tick(object sender, EventArgs e)
        {
            if (m_nIndexPrintCharts >= 0)
            {
                SaveChartAsBitmap(Graph);
            }
            m_nIndexPrintCharts++;
            // The timer stops once the index passes the last chart; that final tick captures the
            // last chart and starts printing.
            m_timerPrint.IsEnabled = m_nIndexPrintCharts < SetupChart.m_arChartsVisible.Count;
            for (short i = 0; i < SetupChart.m_arChartsVisible.Count && m_nIndexPrintCharts < SetupChart.m_arChartsVisible.Count; i++)
            {
                SetupChart.m_arChartsVisible[i] = i == m_nIndexPrintCharts ? 1 : 0;
            }
            if (m_nIndexPrintCharts < SetupChart.m_arChartsVisible.Count)
            {
                DrawChart();
                return;
            }
            m_nIndexPrintCharts = -1;
            // Print calls printDoc_PrintPage once per page until HasMorePages is false.
            m_printDoc.Print();
        }
        /// <summary>
        /// Renders the canvas into a bitmap sized for the printer. The image and its scaled size
        /// are added to the lists that printDoc_PrintPage prints from.
        /// </summary>
        private void SaveChartAsBitmap(Canvas graph)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(graph);
            if (bounds.IsEmpty)
            {
                return;
            }
            // Shrink factor that fits the capture into the printable area less 140 units; the
            // inner Min keeps the capture from being enlarged. A 1000×600 capture on a 640×900
            // area gives max(1000/500, 600/600) = 2, so the capture becomes 500×300.
            double dRatio = Math.Max(bounds.Width / Math.Min(m_dPrintWidth - 140, bounds.Width), bounds.Height / Math.Min(m_dPrintHeight - 140, bounds.Height));
            bounds.Width = bounds.Width / dRatio;
            bounds.Height = bounds.Height / dRatio;
            int nPixelPerInchX = m_printDoc.DefaultPageSettings.PrinterResolution.X;
            int nPixelPerInchY = m_printDoc.DefaultPageSettings.PrinterResolution.Y;
            // The pixel size is the scaled size in 1/96-inch units times the printer's dots per
            // inch: 500 units at 600 dpi give 3125 pixels.
            System.Windows.Media.Imaging.RenderTargetBitmap rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(bounds.Width * nPixelPerInchX / 96.0), (int)(bounds.Height * nPixelPerInchY / 96.0), nPixelPerInchX, nPixelPerInchY, PixelFormats.Pbgra32);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                VisualBrush visualBrush = new VisualBrush(graph);
                // The canvas is painted through a VisualBrush onto a rectangle of the scaled size,
                // so the whole drawing is squeezed into that rectangle.
                drawingContext.DrawRectangle(visualBrush, null, new Rect(new Point(), bounds.Size));
            }
            rtb.Render(drawingVisual);
            // The stream is left open: GDI+ reads the image from it lazily until the page handler
            // has drawn and disposed it.
            MemoryStream outStream = new MemoryStream();
            System.Windows.Media.Imaging.BitmapEncoder enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            enc.Save(outStream);
            System.Drawing.Image imageChart = System.Drawing.Image.FromStream(outStream);
            m_listGraphs.Add(imageChart);
            m_listGraphsBound.Add(bounds);
        }
        /// <summary>
        /// Prints the captured charts. The first page opens with the title and the selected time
        /// range; later pages start at the top. Each page takes at least one image and adds more
        /// while the next image would end above the page bottom less 25. m_pointPrint and
        /// m_nIndexPrintCharts carry the position and the next image between calls.
        /// </summary>
        private void printDoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            if (m_nIndexPrintCharts < 0)
            {
                // print title
                System.Drawing.Font drawFont = new System.Drawing.Font("Calibri", 16, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
                System.Drawing.SolidBrush drawBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                // The title is centred horizontally and placed one and a half text heights below
                // the top of the page.
                m_pointPrint = new System.Drawing.PointF(e.PageBounds.Width / 2 - e.Graphics.MeasureString(m_sTitleOrg, drawFont).Width / 2, e.PageBounds.Top + e.Graphics.MeasureString(m_sTitleOrg, drawFont).Height * 1.5f);
                e.Graphics.DrawString(m_sTitleOrg, drawFont, drawBrush, m_pointPrint);
                // print time/date range
                m_pointPrint.X = 60;
                m_pointPrint.Y += 48;
                drawFont = new System.Drawing.Font("Calibri", 9);
                DateTime dtStart = new DateTime(datePickerStart.SelectedDate.Value.Year, datePickerStart.SelectedDate.Value.Month,
                    datePickerStart.SelectedDate.Value.Day, timePickerStart.Hours, timePickerStart.Minutes, timePickerStart.Seconds);
                DateTime dtEnd = new DateTime(datePickerEnd.SelectedDate.Value.Year, datePickerEnd.SelectedDate.Value.Month, datePickerEnd.SelectedDate.Value.Day,
                    timePickerEnd.Hours, timePickerEnd.Minutes, timePickerEnd.Seconds);
                // The loaded log path is recovered from the window title by removing the original
                // title and its separator.
                string sTitle = Title.Replace(m_sTitleOrg + " - ", "");
                e.Graphics.DrawString(string.Format("Results for {10}\r\nfrom {0}/{1}/{2} {3}:{4} till {5}/{6}/{7} {8}:{9} :\r\n",
                    dtStart.Day, dtStart.Month, dtStart.Year, dtStart.Hour, dtStart.Minute,
                    dtEnd.Day, dtEnd.Month, dtEnd.Year, dtEnd.Hour, dtEnd.Minute, sTitle), drawFont, drawBrush, m_pointPrint);
                // Three line heights are reserved for the two-line range text.
                m_pointPrint.Y += 3 * e.Graphics.MeasureString(sTitle, drawFont).Height;

                // print graph-1
                m_nIndexPrintCharts++;
                // The first image on a page is printed even if it does not fit, so a tall image
                // cannot stall paging.
                for (short iGraph = 0; m_nIndexPrintCharts < m_listGraphsBound.Count && (iGraph == 0 || m_pointPrint.Y + (float)(m_listGraphsBound[m_nIndexPrintCharts].Height + 10) < e.PageBounds.Bottom - 25); iGraph++)
                {
                    PrintGraph(null, m_listGraphs[m_nIndexPrintCharts], e, ref m_pointPrint, m_listGraphsBound[m_nIndexPrintCharts]);
                    m_pointPrint.Y += (float)(m_listGraphsBound[m_nIndexPrintCharts].Height + 10);
                    m_nIndexPrintCharts++;
                }
                e.HasMorePages = m_nIndexPrintCharts < m_listGraphs.Count;
            }
            else if (m_nIndexPrintCharts < m_listGraphs.Count)
            {
                m_pointPrint = new System.Drawing.PointF(e.PageBounds.Width / 2, e.PageBounds.Top);
                m_pointPrint.Y += 25;

                for (short iGraph = 0; m_nIndexPrintCharts < m_listGraphsBound.Count && (iGraph == 0 || m_pointPrint.Y + (float)(m_listGraphsBound[m_nIndexPrintCharts].Height + 10) < e.PageBounds.Bottom - 25); iGraph++)
                {
                    PrintGraph(null, m_listGraphs[m_nIndexPrintCharts], e, ref m_pointPrint, m_listGraphsBound[m_nIndexPrintCharts]);
                    m_pointPrint.Y += (float)(m_listGraphsBound[m_nIndexPrintCharts].Height + 10);
                    m_nIndexPrintCharts++;
                }
                e.HasMorePages = m_nIndexPrintCharts < m_listGraphs.Count;
            }
            // After the last page, the captured images are disposed, the chart visibility saved
            // before printing is restored and the screen is redrawn.
            if (!e.HasMorePages)
            {
                foreach (System.Drawing.Image imageChart in m_listGraphs)
                {
                    imageChart.Dispose();
                }
                m_listGraphs.Clear();
                m_listGraphsBound.Clear();
                SetupChart.m_arChartsVisible = new ArrayList(m_arChartsVisiblePrev);
                DrawChart();
            }
        }
        /// <summary>
        /// Draws one image at p, centred horizontally on the page. When a canvas is passed, it is
        /// first rendered at the printer's graphics resolution; the callers here pass null and a
        /// ready image.
        /// </summary>
        private void PrintGraph(Canvas graph, System.Drawing.Image imageChart, PrintPageEventArgs e, ref System.Drawing.PointF p, Rect bounds)
        {
            if (graph != null)
            {
                double dRatio = Math.Max(bounds.Width / Math.Min(m_dPrintWidth - 140, bounds.Width), bounds.Height / Math.Min(m_dPrintHeight - 140, bounds.Height));
                bounds.Width = bounds.Width / dRatio;
                bounds.Height = bounds.Height / dRatio;
                System.Windows.Media.Imaging.RenderTargetBitmap rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(bounds.Width * e.Graphics.DpiX / 96.0), (int)(bounds.Height * e.Graphics.DpiY / 96.0), e.Graphics.DpiX, e.Graphics.DpiY, PixelFormats.Pbgra32);
                DrawingVisual drawingVisual = new DrawingVisual();
                using (System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    VisualBrush visualBrush = new VisualBrush(graph);
                    drawingContext.DrawRectangle(visualBrush, null, new Rect(new Point(), bounds.Size));
                }
                rtb.Render(drawingVisual);
                using (MemoryStream outStream = new MemoryStream())
                {
                    System.Windows.Media.Imaging.BitmapEncoder enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    enc.Save(outStream);
                    imageChart = System.Drawing.Image.FromStream(outStream);
                }
            }
            if (imageChart == null)
            {
                return;
            }

            p.X = (float)(e.PageBounds.Width / 2 - bounds.Width / 2);
            e.Graphics.DrawImage(imageChart, p);
        }
        /// <summary>
        /// Sets up a PrintDocument for the chosen printer, in landscape when the printable area is
        /// wider than it is high. It then snapshots chart visibility and starts the capture timer;
        /// the actual Print call comes from timerPrint_Tick.
        /// </summary>
        private void menuPrint_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog printDialog = new PrintDialog();
            bool? bResult = printDialog.ShowDialog();
            if (bResult==true)
            {
                m_printDoc = new PrintDocument();
                m_printDoc.PrinterSettings.PrinterName = printDialog.PrintQueue.Name;
                m_printDoc.DefaultPageSettings.Landscape = printDialog.PrintableAreaHeight < printDialog.PrintableAreaWidth;
                m_printDoc.PrintPage += new PrintPageEventHandler(printDoc_PrintPage);
                m_dPrintHeight = printDialog.PrintableAreaHeight;
                m_dPrintWidth = printDialog.PrintableAreaWidth;
                m_printDoc.DocumentName = Title;
                m_nIndexPrintCharts = -1;
                m_listGraphs.Clear();
                m_listGraphsBound.Clear();
                m_arChartsVisiblePrev = new ArrayList(SetupChart.m_arChartsVisible);
                m_timerPrint.IsEnabled = true;
            }
        }
        /// <summary>
        /// Typing only arms the 3 s timer. Validation happens in UpdateTextBox, when the timer
        /// fires or the box loses focus.
        /// </summary>
        private void textBoxTimeWindow_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_textBoxEditing = textBoxTimeWindow;
            m_timerTextInput.IsEnabled = true;
        }
        /// <summary>
        /// Returns the text unchanged when it holds only ASCII digits, the empty string included,
        /// and "0" otherwise: "12a" gives "0".
        /// </summary>
        private string GetValidNumericalInput(string sInput)
        {
            bool bOk = true;
            for (short i = 0; bOk && i < sInput.Length; i++)
            {
                bOk =
                    sInput[i] == '0'
                    || sInput[i] == '1'
                    || sInput[i] == '2'
                    || sInput[i] == '3'
                    || sInput[i] == '4'
                    || sInput[i] == '5'
                    || sInput[i] == '6'
                    || sInput[i] == '7'
                    || sInput[i] == '8'
                    || sInput[i] == '9'
                    ;
            }
            if (!bOk)
            {
                sInput = "0";
            }
            return sInput;
        }
        private void textBoxPeriodic_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_textBoxEditing = textBoxPeriodic;
            m_timerTextInput.IsEnabled = true;
        }
        private void textBoxPeriodic_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateTextBox(textBoxPeriodic);
        }
        /// <summary>
        /// Validates the given box. The period text is reduced to digits or "0", and trace mode's
        /// enabled states and timer interval follow from it; "0" stops trace reloading and frees
        /// the range controls.
        /// </summary>
        private void UpdateTextBox(TextBox textBoxEdited)
        {
            m_timerTextInput.IsEnabled = false;
            if (textBoxEdited == textBoxPeriodic)
            {
                textBoxPeriodic.Text = GetValidNumericalInput(textBoxPeriodic.Text);
                datePickerStart.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
                datePickerEnd.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
                timePickerStart.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
                timePickerEnd.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
                buttonBuild.IsEnabled = checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0";
                textBoxTimeWindow.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";
                m_timerPeriod.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";
                menuSetupCharts.IsEnabled = !m_timerPeriod.IsEnabled;
                if (m_timerPeriod.IsEnabled)
                {
                    try
                    {
                        // The interval keeps its old value when the text does not convert to a
                        // valid TimeSpan.
                        m_timerPeriod.Interval = TimeSpan.FromSeconds(Convert.ToInt32(textBoxPeriodic.Text));
                    }
                    catch (System.FormatException) { }
                    catch (System.OverflowException) { }
                    catch (System.ArgumentOutOfRangeException) { }
                }
            }
            else if (textBoxEdited == textBoxTimeWindow)
            {
                textBoxTimeWindow.Text = GetValidNumericalInput(textBoxTimeWindow.Text);
                // An empty box, which GetValidNumericalInput passes through, and a number too big
                // for an int count as below 1.
                int nTimeWindow = 0;
                if (!int.TryParse(textBoxTimeWindow.Text, out nTimeWindow) || nTimeWindow < 1)
                {
                    textBoxTimeWindow.Text = "1";
                }
            }
            m_textBoxEditing = null;
        }
        private void textBoxTimeWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateTextBox(textBoxTimeWindow);
        }
        /// <summary>
        /// Writes every sample in the picker range as CHART;REGISTER;DESCRIPTION;VALUE;TIME. The
        /// REGISTER column holds the full register key, and a register listed in several charts is
        /// written once per chart.
        /// </summary>
        private void menuExportCsv_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = m_sDirLog;
            dlg.Filter = "CSV files (*.CSV)|*.CSV";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.CheckPathExists = true;
            bool? bResult = dlg.ShowDialog();
            if ((bResult == true) && dlg.FileName != "")
            {
                try
                {
                    using StreamWriter sw = File.CreateText(dlg.FileName);
                    sw.WriteLine("CHART;REGISTER;DESCRIPTION;VALUE;TIME");
                    DateTime dtStart = new DateTime(datePickerStart.SelectedDate.Value.Year, datePickerStart.SelectedDate.Value.Month,
                        datePickerStart.SelectedDate.Value.Day, timePickerStart.Hours, timePickerStart.Minutes, timePickerStart.Seconds);
                    DateTime dtEnd = new DateTime(datePickerEnd.SelectedDate.Value.Year, datePickerEnd.SelectedDate.Value.Month, datePickerEnd.SelectedDate.Value.Day,
                        timePickerEnd.Hours, timePickerEnd.Minutes, timePickerEnd.Seconds);
                    for (short iC = 0; iC < SetupChart.m_arCharts.Count; iC++)
                    {
                        foreach (KeyValuePair<uint, string> pair in (Dictionary<uint, string>)SetupChart.m_arCharts[iC])
                        {
                            if (m_mapRegToVal.ContainsKey(pair.Key) && m_mapRegToTime.ContainsKey(pair.Key))
                            {
                                List<double> listV = m_mapRegToVal[pair.Key];
                                List<DateTime> listT = m_mapRegToTime[pair.Key];
                                if (listV == null || listT == null)
                                {
                                    continue;
                                }
                                for (int iRec = 0; iRec < listV.Count && iRec < listT.Count; iRec++)
                                {
                                    if (listT[iRec] < dtStart || listT[iRec] > dtEnd)
                                    {
                                        continue;
                                    }
                                    // Semicolons in descriptions become commas, so every row keeps
                                    // five columns.
                                    string sD = pair.Value.Replace(';', ',');
                                    // Values get two decimals, and the time is written as
                                    // day/month/year h:m:s without leading zeros.
                                    sw.WriteLine("{0};{1};{2};{3:0.00};{4}/{5}/{6} {7}:{8}:{9}", SetupChart.m_arChartsName[iC], pair.Key, sD, listV[iRec], listT[iRec].Day, listT[iRec].Month, listT[iRec].Year, listT[iRec].Hour, listT[iRec].Minute, listT[iRec].Second);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The file could not be written: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// After the modal setup dialog closes, the config is saved and read back. The reload also
        /// recomputes which charts start visible.
        /// </summary>
        private void menuSetupCharts_Click(object sender, RoutedEventArgs e)
        {
            SetupChart setup = new SetupChart();
            setup.ShowDialog();
            SaveDoc(m_sDirApp + "\\Config.xml");
            LoadDoc(m_sDirApp + "\\Config.xml");
        }

        /// <summary>
        /// Opens a reference document stored beside the executable through Process.Start.
        /// </summary>
        private void menuModbusTable_Click(object sender, RoutedEventArgs e)
        {
            string sExe = m_sDirApp;
            if (sExe.LastIndexOf("\\") == sExe.Length - 1)
            {
                sExe.Remove(sExe.Length - 1);
            }
            Process process = new Process();
            process.StartInfo.FileName = sExe + "\\MI Regulation_TAC6_MODBUS TABLE.pdf";
            process.Start();
        }

        /// <summary>
        /// Overwrites Config.xml with the chosen file and reloads it. Errors from copying or
        /// parsing are shown in a message box.
        /// </summary>
        private void menuSetupChartsLoad_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = m_sDirApp;
            dlg.Filter = "XML files (*.XML)|*.XML";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            bool? bResult = dlg.ShowDialog();
            if ((bResult == true) && dlg.FileName != "")
            {
                try
                {
                    File.Copy(dlg.FileName, m_sDirApp + "\\Config.xml", true);
                    LoadDoc(m_sDirApp + "\\Config.xml");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The file could not be saved: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies the current Config.xml to the chosen name, replacing any existing file.
        /// </summary>
        private void menuSetupChartsSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = m_sDirApp;
            dlg.Filter = "XML files (*.XML)|*.XML";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.CheckPathExists = true;
            bool? bResult = dlg.ShowDialog();
            if ((bResult == true) && dlg.FileName != "")
            {
                try
                {
                    File.Copy(m_sDirApp + "\\Config.xml", dlg.FileName, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The file could not be saved: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks for a plotted point within 0.4 units of the cursor on both axes and shows its text
        /// in a tooltip. The scan is linear, so its cost grows with the tooltip map, up to about a
        /// million entries.
        /// </summary>
        private void Graph_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (m_toolTipDataPoint != null)
            {
                m_toolTipDataPoint.IsOpen = false;
            }
            Point pt = e.GetPosition(Graph);
            foreach (KeyValuePair<Point, string> pair in m_mapPointGraphToData)
            {
                if (Math.Abs(pair.Key.X - pt.X) > 0.4)
                {
                    continue;
                }
                if (Math.Abs(pair.Key.Y - pt.Y) > 0.4)
                {
                    continue;
                }
                m_toolTipDataPoint = new ToolTip();
                m_toolTipDataPoint.Content = pair.Value;
                Rect rect = new Rect();
                rect.Width = 300;
                rect.Height = 150;
                rect.X = pt.X;
                rect.Y = pt.Y;
                m_toolTipDataPoint.PlacementRectangle = rect;
                m_toolTipDataPoint.IsOpen = true;
                break;
            }
        }

        /// <summary>
        /// Entering trace mode shows the time window box and turns a period of "0" into 10 s. The
        /// range controls stay disabled while the period is non-zero.
        /// </summary>
        private void checkBoxTrace_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePeriodInfo();
            labelTimeWindow.Visibility = textBoxTimeWindow.Visibility = checkBoxTrace.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            textBoxPeriodic.Text = textBoxPeriodic.Text == "0" ? "10" : textBoxPeriodic.Text;
            datePickerStart.IsEnabled = datePickerEnd.IsEnabled = timePickerStart.IsEnabled = timePickerEnd.IsEnabled = buttonBuild.IsEnabled = (checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0");
            textBoxTimeWindow.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";
        }

        /// <summary>
        /// Leaving trace mode hides the time window and, since the trace box is now unchecked,
        /// re-enables the range controls.
        /// </summary>
        private void checkBoxTrace_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdatePeriodInfo();
            labelTimeWindow.Visibility = textBoxTimeWindow.Visibility = checkBoxTrace.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            datePickerStart.IsEnabled = datePickerEnd.IsEnabled = timePickerStart.IsEnabled = timePickerEnd.IsEnabled = buttonBuild.IsEnabled = (checkBoxTrace.IsChecked == false || textBoxPeriodic.Text == "0");
            textBoxTimeWindow.IsEnabled = checkBoxTrace.IsChecked == true && textBoxPeriodic.Text != "0";
        }
        /// <summary>
        /// Sets the period label and resets the period to 10 s in trace mode or 600 s otherwise,
        /// discarding whatever was typed.
        /// </summary>
        private void UpdatePeriodInfo()
        {
            labelPeriodic.Content = checkBoxTrace.IsChecked == true ? "Periodic Update [sec.]" : "Sample period [sec.]";
            textBoxPeriodic.Text = checkBoxTrace.IsChecked == true ? "10" : "600";
        }
    }
}
