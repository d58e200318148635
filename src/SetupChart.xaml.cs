using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Data;

namespace Daldaren
{
    /// <summary>
    /// Interaction logic for SetupChart.xaml. Its static lists and maps are the charts setup that
    /// MainWindow loads from and saves to Config.xml. Chart lists are index-parallel, and the maps
    /// are keyed by GetKeyForRecVal. The window edits a copy of that setup in two tables, charts
    /// and the selected chart's registers, and OK writes the copy back.
    /// </summary>
    public partial class SetupChart : Window
    {
        public static readonly ArrayList m_arCharts = new ArrayList();
        public static readonly ArrayList m_arChartsName = new ArrayList();
        public static readonly ArrayList m_arChartsUnit = new ArrayList();
        public static ArrayList m_arChartsVisible = new ArrayList();
        public static readonly ArrayList m_arChartsColorR = new ArrayList();
        public static readonly ArrayList m_arChartsColorG = new ArrayList();
        public static readonly ArrayList m_arChartsColorB = new ArrayList();
        public static readonly Dictionary<uint, bool> m_mapRegToEnabled = new Dictionary<uint, bool>();
        public static readonly Dictionary<uint, bool> m_mapRegToSigned = new Dictionary<uint, bool>();
        public static readonly Dictionary<uint, double> m_mapRegToScaleFactor = new Dictionary<uint, double>();
        public static readonly Dictionary<uint, double> m_mapRegToOffset = new Dictionary<uint, double>();
        public static readonly Dictionary<uint, int> m_mapRegToMIN = new Dictionary<uint, int>();
        public static readonly Dictionary<uint, int> m_mapRegToMAX = new Dictionary<uint, int>();
        public static readonly Dictionary<uint, byte> m_mapRegToColorR = new Dictionary<uint, byte>();
        public static readonly Dictionary<uint, byte> m_mapRegToColorG = new Dictionary<uint, byte>();
        public static readonly Dictionary<uint, byte> m_mapRegToColorB = new Dictionary<uint, byte>();
        public static readonly Dictionary<KeyValuePair<UInt16, UInt16>, List<UInt16>> m_mapPairAddressRegisterToBitmasks = new Dictionary<KeyValuePair<UInt16, UInt16>, List<UInt16>>();

        private const string RELATION_REGISTERS = "ChartRegisters";
        private DataTable m_tableCharts = new DataTable("Charts");
        private DataTable m_tableRegisters = new DataTable("Registers");

        public SetupChart()
        {
            InitializeComponent();
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(m_tableCharts);
            dataSet.Tables.Add(m_tableRegisters);
            m_tableCharts.Columns.Add("Id", typeof(int)).AutoIncrement = true;
            AddColumn(m_tableCharts, "Type", typeof(string), "");
            AddColumn(m_tableCharts, "Unit", typeof(string), "");
            AddColumn(m_tableCharts, "ColorChartR", typeof(byte), 255);
            AddColumn(m_tableCharts, "ColorChartG", typeof(byte), 255);
            AddColumn(m_tableCharts, "ColorChartB", typeof(byte), 255);
            m_tableRegisters.Columns.Add("ChartId", typeof(int));
            // A new register starts from SaveDoc's fallbacks, the whole value and Enabled on.
            AddColumn(m_tableRegisters, "Num", typeof(UInt16), 0);
            AddColumn(m_tableRegisters, "Bitmask", typeof(UInt16), 255);
            AddColumn(m_tableRegisters, "Desc", typeof(string), "");
            AddColumn(m_tableRegisters, "Enabled", typeof(bool), true);
            AddColumn(m_tableRegisters, "Signed", typeof(bool), false);
            AddColumn(m_tableRegisters, "ScaleFactor", typeof(double), 1);
            AddColumn(m_tableRegisters, "Offset", typeof(double), 0);
            AddColumn(m_tableRegisters, "MIN", typeof(int), -100000);
            AddColumn(m_tableRegisters, "MAX", typeof(int), 100000);
            AddColumn(m_tableRegisters, "ColorR", typeof(byte), 0);
            AddColumn(m_tableRegisters, "ColorG", typeof(byte), 0);
            AddColumn(m_tableRegisters, "ColorB", typeof(byte), 0);
            // Without constraints, registers can be added to a chart row that is still being
            // added. A removed chart's registers are then left behind unused.
            dataSet.Relations.Add(new DataRelation(RELATION_REGISTERS, m_tableCharts.Columns["Id"], m_tableRegisters.Columns["ChartId"], false));
            for (int i = 0; i < m_arCharts.Count; i++)
            {
                DataRow rowChart = m_tableCharts.Rows.Add(null, m_arChartsName[i], m_arChartsUnit[i], m_arChartsColorR[i], m_arChartsColorG[i], m_arChartsColorB[i]);
                foreach (KeyValuePair<uint, string> pair in (Dictionary<uint, string>)m_arCharts[i])
                {
                    m_tableRegisters.Rows.Add(rowChart["Id"], pair.Key % 65536, pair.Key / 65536, pair.Value,
                        GetValue(m_mapRegToEnabled, pair.Key, false), GetValue(m_mapRegToSigned, pair.Key, false),
                        GetValue(m_mapRegToScaleFactor, pair.Key, 1.0), GetValue(m_mapRegToOffset, pair.Key, 0.0),
                        GetValue(m_mapRegToMIN, pair.Key, -100000), GetValue(m_mapRegToMAX, pair.Key, 100000),
                        GetValue(m_mapRegToColorR, pair.Key, (byte)0), GetValue(m_mapRegToColorG, pair.Key, (byte)0), GetValue(m_mapRegToColorB, pair.Key, (byte)0));
                }
            }
            dataGridCharts.ItemsSource = m_tableCharts.DefaultView;
            dataGridCharts.SelectedIndex = 0;
        }
        private static void AddColumn(DataTable table, string sName, Type type, object valueDefault)
        {
            DataColumn column = table.Columns.Add(sName, type);
            column.AllowDBNull = false;
            column.DefaultValue = valueDefault;
        }
        /// <summary>
        /// Returns the value stored for the key, else the fallback that SaveDoc writes for it.
        /// </summary>
        private static T GetValue<T>(Dictionary<uint, T> map, uint nKey, T valueFallback)
        {
            T value;
            return map.TryGetValue(nKey, out value) ? value : valueFallback;
        }
        private void dataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The link between a chart and its registers is not shown.
            e.Cancel = e.PropertyName == "Id" || e.PropertyName == "ChartId" || e.PropertyName == RELATION_REGISTERS;
        }
        private void dataGridCharts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A pending register edit belongs to the chart selected before.
            dataGridRegisters.CommitEdit(DataGridEditingUnit.Row, true);
            DataRowView rowChart = dataGridCharts.SelectedItem as DataRowView;
            dataGridRegisters.ItemsSource = rowChart != null ? rowChart.CreateChildView(RELATION_REGISTERS) : null;
        }
        /// <summary>
        /// Writes the charts as shown, and the registers of each, back into the shared setup. A
        /// key stands once in the whole setup, because LoadDoc adds each key's colours and throws
        /// on a repeated key, so a setup that repeats one is refused and the window stays open.
        /// </summary>
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            if (!dataGridCharts.CommitEdit(DataGridEditingUnit.Row, true) || !dataGridRegisters.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }
            HashSet<uint> setKeys = new HashSet<uint>();
            foreach (DataRowView rowChart in m_tableCharts.DefaultView)
            {
                foreach (DataRowView rowReg in rowChart.CreateChildView(RELATION_REGISTERS))
                {
                    if (!setKeys.Add(GetKeyForRecVal(1, (UInt16)rowReg["Num"], (UInt16)rowReg["Bitmask"])))
                    {
                        MessageBox.Show(string.Format("Register {0} with bitmask {1} stands more than once in the setup.", rowReg["Num"], rowReg["Bitmask"]));
                        return;
                    }
                }
            }
            m_arCharts.Clear();
            m_arChartsName.Clear();
            m_arChartsUnit.Clear();
            m_arChartsVisible.Clear();
            m_arChartsColorR.Clear();
            m_arChartsColorG.Clear();
            m_arChartsColorB.Clear();
            m_mapRegToEnabled.Clear();
            m_mapRegToSigned.Clear();
            m_mapRegToScaleFactor.Clear();
            m_mapRegToOffset.Clear();
            m_mapRegToMIN.Clear();
            m_mapRegToMAX.Clear();
            m_mapRegToColorR.Clear();
            m_mapRegToColorG.Clear();
            m_mapRegToColorB.Clear();
            foreach (DataRowView rowChart in m_tableCharts.DefaultView)
            {
                Dictionary<uint, string> map = new Dictionary<uint, string>();
                m_arCharts.Add(map);
                m_arChartsName.Add(rowChart["Type"]);
                m_arChartsUnit.Add(rowChart["Unit"]);
                m_arChartsVisible.Add(1);
                m_arChartsColorR.Add(rowChart["ColorChartR"]);
                m_arChartsColorG.Add(rowChart["ColorChartG"]);
                m_arChartsColorB.Add(rowChart["ColorChartB"]);
                foreach (DataRowView rowReg in rowChart.CreateChildView(RELATION_REGISTERS))
                {
                    uint nKey = GetKeyForRecVal(1, (UInt16)rowReg["Num"], (UInt16)rowReg["Bitmask"]);
                    map.Add(nKey, (string)rowReg["Desc"]);
                    m_mapRegToEnabled.Add(nKey, (bool)rowReg["Enabled"]);
                    m_mapRegToSigned.Add(nKey, (bool)rowReg["Signed"]);
                    m_mapRegToScaleFactor.Add(nKey, (double)rowReg["ScaleFactor"]);
                    m_mapRegToOffset.Add(nKey, (double)rowReg["Offset"]);
                    m_mapRegToMIN.Add(nKey, (int)rowReg["MIN"]);
                    m_mapRegToMAX.Add(nKey, (int)rowReg["MAX"]);
                    m_mapRegToColorR.Add(nKey, (byte)rowReg["ColorR"]);
                    m_mapRegToColorG.Add(nKey, (byte)rowReg["ColorG"]);
                    m_mapRegToColorB.Add(nKey, (byte)rowReg["ColorB"]);
                }
            }
            DialogResult = true;
        }
        /// <summary>
        /// The key is bitmask * 65536 + register, as SaveDoc splits it. Two 16-bit parts fill a
        /// uint, so the address does not enter the key.
        /// </summary>
        public static uint GetKeyForRecVal(UInt16 iAdd, UInt16 iReg, UInt16 iBitmask)
        {
            return (uint)iBitmask * 65536 + iReg;
        }
    }
}
