using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections;

namespace Daldaren
{
    /// <summary>
    /// Interaction logic for SetupChart.xaml. Its static lists and maps are the charts setup that
    /// MainWindow loads from and saves to Config.xml. Chart lists are index-parallel, and the maps
    /// are keyed by GetKeyForRecVal.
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
        public static readonly Dictionary<uint, byte> m_mapRegToColoR = new Dictionary<uint, byte>();
        public static readonly Dictionary<uint, byte> m_mapRegToColoG = new Dictionary<uint, byte>();
        public static readonly Dictionary<uint, byte> m_mapRegToColoB = new Dictionary<uint, byte>();
        public static readonly Dictionary<KeyValuePair<UInt16, UInt16>, List<UInt16>> m_mapPairAddressRegisterToBitmasks = new Dictionary<KeyValuePair<UInt16, UInt16>, List<UInt16>>();

        public SetupChart()
        {
            InitializeComponent();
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
