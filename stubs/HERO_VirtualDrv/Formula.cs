// Stand-in for the host framework (HERO_VirtualDrv): formulas, their components and canisters,
// tolerances and the dispensing report. A quantity is kept in the unit it was requested in (grams
// or ml); the other unit follows through the specific weight Sw.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HERO_VirtualDrv
{
    /// <summary>
    /// Tolerance: a percentage of the quantity, not below the Physical minimum
    /// </summary>
    public class DispensingTolerance
    {
        public double Perc { get; set; } = 1;
        public double Physical { get; set; } = 0.05;

        public void ValidateData()
        {
            if (Perc <= 0) Perc = 1;
            if (Physical < 0) Physical = 0.05;
        }

        public double GetToleranceG(double pQtyG)
        {
            return GetToleranceG(pQtyG, true);
        }

        /// <summary>pUsePhysical: the tolerance is not below Physical</summary>
        public double GetToleranceG(double pQtyG, bool pUsePhysical)
        {
            double tolerance = Math.Abs(pQtyG) * Perc / 100;
            return pUsePhysical ? Math.Max(tolerance, Physical) : tolerance;
        }
    }

    public class DispensingCanister
    {
        private DispensingCanisterList _Parent;

        public DispensingCanister(DispensingCanisterList pParent, int pCircuit, double pReqMl)
        {
            _Parent = pParent;
            Circuit = pCircuit;
            ReqMl = pReqMl;
        }

        private double Sw
        {
            get { return _Parent != null && _Parent.Owner != null ? _Parent.Owner.Sw : 1; }
        }
        private bool InGrams
        {
            get { return _Parent != null && _Parent.Owner != null && _Parent.Owner.QtyInGrams; }
        }

        public int Circuit { get; private set; }
        public double ReqMl { get; private set; }
        public double ReqG
        {
            get { return ReqMl * Sw; }
        }
        public double ReqQty
        {
            get { return InGrams ? ReqG : ReqMl; }
        }
        public double DispMl { get; set; }
        public double DispG
        {
            get { return DispMl * Sw; }
            set { DispMl = value / Sw; }
        }
        public double DispQty
        {
            get { return InGrams ? DispG : DispMl; }
            set { if (InGrams) DispG = value; else DispMl = value; }
        }

        internal DispensingCanister Clone(DispensingCanisterList pParent)
        {
            DispensingCanister copy = (DispensingCanister)MemberwiseClone();
            copy._Parent = pParent;
            return copy;
        }
    }

    public class DispensingCanisterList : List<DispensingCanister>
    {
        /// <summary>The component whose canisters these are</summary>
        public DispensingFormulaComp Owner { get; internal set; }
    }

    public class DispensingFormulaComp
    {
        private DispensingCanisterList _CanisterList;

        public DispensingFormulaComp() : this(0, 0, false) { }
        public DispensingFormulaComp(int pCircuit) : this(pCircuit, 0, false) { }
        public DispensingFormulaComp(int pCircuit, double pQty, bool pQtyInGrams)
        {
            Circuit = pCircuit;
            ReqQty = pQty;
            QtyInGrams = pQtyInGrams;
        }

        public int Circuit { get; set; }
        public string ColorantCode { get; set; } = "";
        /// <summary>Specific weight, g/ml</summary>
        public double Sw { get; set; } = 1;
        /// <summary>True when ReqQty and DispQty are grams, false when ml</summary>
        public bool QtyInGrams { get; set; }
        public E_DispensingType DispensingType { get; set; }
        public int OriginalIndex { get; set; }
        public bool UseFixedSpeed { get; set; }
        /// <summary>Board speed 0..255</summary>
        public double FixedSpeed { get; set; }
        public bool iCombinedDispensed { get; set; }
        public DispensingTolerance Tolerance { get; set; } = new DispensingTolerance();

        public double ReqQty { get; set; }
        public double ReqG
        {
            get { return QtyInGrams ? ReqQty : ReqQty * Sw; }
            set { ReqQty = QtyInGrams ? value : value / Sw; }
        }
        public double ReqMl
        {
            get { return QtyInGrams ? ReqQty / Sw : ReqQty; }
        }
        public double DispQty { get; set; }
        public double DispG
        {
            get { return QtyInGrams ? DispQty : DispQty * Sw; }
            set { DispQty = QtyInGrams ? value : value / Sw; }
        }
        public double DispMl
        {
            get { return QtyInGrams ? DispQty / Sw : DispQty; }
        }

        /// <summary>Canisters the component is dispensed from; null or one canister for a single circuit</summary>
        public DispensingCanisterList CanisterList
        {
            get { return _CanisterList; }
            set
            {
                _CanisterList = value;
                if (value != null) value.Owner = this;
            }
        }

        public bool IsMultiCanister
        {
            get { return _CanisterList != null && _CanisterList.Count > 1; }
        }

        public double GetToleranceG()
        {
            return Tolerance.GetToleranceG(ReqG);
        }

        public bool IsInTolerance()
        {
            return Math.Abs(DispG - ReqG) <= GetToleranceG();
        }

        public object Clone()
        {
            DispensingFormulaComp copy = (DispensingFormulaComp)MemberwiseClone();
            if (_CanisterList != null)
            {
                DispensingCanisterList list = new DispensingCanisterList();
                foreach (DispensingCanister canister in _CanisterList) list.Add(canister.Clone(list));
                copy.CanisterList = list;
            }
            return copy;
        }

        internal void ResetDispensedQty()
        {
            DispQty = 0;
            if (_CanisterList != null)
            {
                foreach (DispensingCanister canister in _CanisterList) canister.DispMl = 0;
            }
        }
    }

    public class DispensingFormula : List<DispensingFormulaComp>
    {
        public E_DispensingType DispensingType { get; set; } = E_DispensingType.NotDefined;
        public bool IsPurgeFormula { get; set; }
        /// <summary>Original indexes of the components being dispensed now</summary>
        public List<int> NowDispensing { get; private set; } = new List<int>();

        public void ResetCombinedFlags()
        {
            foreach (DispensingFormulaComp comp in this) comp.iCombinedDispensed = false;
        }

        public void ResetDispensedQty()
        {
            foreach (DispensingFormulaComp comp in this) comp.ResetDispensedQty();
        }

        public void SetOrginalIndexes()
        {
            for (int i = 0; i < Count; i++) this[i].OriginalIndex = i;
        }

        public void SortByReqQty(E_SortingMode pSortingMode)
        {
            List<DispensingFormulaComp> sorted = pSortingMode == E_SortingMode.Seq_ASC
                ? this.OrderBy(c => c.ReqQty).ToList()
                : this.OrderByDescending(c => c.ReqQty).ToList();
            Clear();
            AddRange(sorted);
        }

        public object Clone()
        {
            DispensingFormula copy = new DispensingFormula();
            copy.DispensingType = DispensingType;
            copy.IsPurgeFormula = IsPurgeFormula;
            foreach (DispensingFormulaComp comp in this) copy.Add((DispensingFormulaComp)comp.Clone());
            return copy;
        }
    }

    /// <summary>
    /// One entry per component, in the order the formula was received
    /// </summary>
    public class DispensingFormulaReport : List<DispensingFormulaComp>
    {
        public DispensingFormulaReport(DispensingFormula pFormula)
        {
            foreach (DispensingFormulaComp comp in pFormula) Add((DispensingFormulaComp)comp.Clone());
        }
        public E_DispenseResult eResult { get; set; }
        public object LastStatus { get; set; }
    }

    /// <summary>
    /// Indexes of the components that cannot be dispensed
    /// </summary>
    public class ControlFormulaResult
    {
        public List<int> WrongComponents { get; private set; } = new List<int>();
        public bool IsOk
        {
            get { return WrongComponents.Count == 0; }
        }
    }
}
