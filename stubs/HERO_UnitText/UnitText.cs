// Stand-in for the host framework's unit-text controls (HERO_UnitText): a grid text column whose
// cells show their value with the unit's decimals and symbol.
using System;
using System.Windows.Forms;

namespace HERO_UnitText
{
    /// <summary>
    /// Id, name and edit decimals are the host's; the column uses the rest
    /// </summary>
    public class Unit
    {
        public Unit(long pId, string pName, string pSymbol, double pFactor, int pDecimals, int pEditDecimals, bool pSymbolBefore, bool pShowSymbol)
        {
            Symbol = pSymbol;
            Factor = pFactor;
            Decimals = pDecimals;
            SymbolBefore = pSymbolBefore;
            ShowSymbol = pShowSymbol;
        }
        public string Symbol { get; private set; }
        public double Factor { get; private set; }
        public int Decimals { get; private set; }
        public bool SymbolBefore { get; private set; }
        public bool ShowSymbol { get; private set; }

        /// <summary>The value times Factor, with Decimals and the symbol: 42.5 gives "42.50 %"</summary>
        public string Format(double pValue)
        {
            string text = (pValue * Factor).ToString("F" + Decimals);
            if (!ShowSymbol) return text;
            return SymbolBefore ? Symbol + " " + text : text + " " + Symbol;
        }
    }

    public class UnitTextColumn : DataGridViewTextBoxColumn
    {
        private Unit _Unit;

        public UnitTextColumn()
        {
            CellTemplate = new UnitTextCell();
        }

        public Unit Unit
        {
            get { return _Unit; }
        }

        public void SetUnitFormat(Unit pUnit)
        {
            _Unit = pUnit;
        }
    }

    public class UnitTextCell : DataGridViewTextBoxCell
    {
        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            System.ComponentModel.TypeConverter valueTypeConverter, System.ComponentModel.TypeConverter formattedValueTypeConverter,
            DataGridViewDataErrorContexts context)
        {
            UnitTextColumn column = OwningColumn as UnitTextColumn;
            if (column != null && column.Unit != null && value is IConvertible && !(value is string))
                return column.Unit.Format(Convert.ToDouble(value));
            return base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
        }
    }
}
