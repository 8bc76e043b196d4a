/*
 * Keeps in-memory records of combined dispenses so that a later request for the same circuit or
 * colorant and the same requested quantity can find them. CombinedDispenseData is one record: the
 * formula component, its volumetric calibration result, a two-part step split, the dispensed grams
 * and millilitres, per-canister data for multi-canister components, and a creation time.
 * CombinedDispenseDataList searches the records in two ways. Single-circuit components are matched
 * by circuit; multi-canister components are collected by colorant code, ordered by canister count,
 * then matched canister by canister in FindFormulaComp. RemoveOldItems ages records out by their
 * creation time. Exceptions inside these methods are swallowed, so the methods return -1 or
 * whatever indices had been collected so far.
 */
using System;
using System.Collections.Generic;
using HERO_VirtualDrv;


namespace JalmeZa
{
    /// <summary>
    /// Combined dispense status.
    /// </summary>
    public class CombinedDispenseData
    {
        /// <summary>
        /// Starts empty. The second constructor replaces it with the caller's list object itself,
        /// not a copy, so later changes to that list show here, and passing null leaves it null.
        /// </summary>
        public List<CombinedCanisterData> CanisterList=new List<CombinedCanisterData>();
        public SHDGetVolumetricCalibrationResult VolumetricCalibrationData;
        /// <summary>
        /// The second constructor sets both step parts to 0; in that case the step split is kept
        /// per canister in CombinedCanisterData.
        /// </summary>
        public int FirstPartSteps;
        public int SecondPartSteps;
        public DispensingFormulaComp FormulaComp;
        public double DispG;
        public double DispML;
        /// <summary>
        /// Set once at construction and never updated by code in this file. RemoveOldItems measures
        /// each record's age from this value.
        /// </summary>
        public DateTime LastDateTime;

        public CombinedDispenseData(SHDGetVolumetricCalibrationResult pVolumetricCalibrationData,
                                      int pFirstPartSteps, int pSecondPartSteps,
                                      DispensingFormulaComp pFormulaComp, double pDispG,
                                       double pDispML)
        {

            VolumetricCalibrationData = pVolumetricCalibrationData;
            FirstPartSteps = pFirstPartSteps;
            SecondPartSteps = pSecondPartSteps;
            FormulaComp = pFormulaComp;
            DispG = pDispG;
            DispML = pDispML;
            LastDateTime = DateTime.Now;
        }

        public CombinedDispenseData(SHDGetVolumetricCalibrationResult pVolumetricCalibrationData, 
                                    DispensingFormulaComp pFormulaComp, double pDispG,
                                    double pDispML, List<CombinedCanisterData> pCanisterList)
            : this(pVolumetricCalibrationData, 0, 0, pFormulaComp, pDispG, pDispML)
        {
            // Runs after the chained constructor, so it overrides the empty list that the field
            // initializer created.
            this.CanisterList = pCanisterList;
        }
    }
    /// <summary>
    /// Per-canister counterpart of CombinedDispenseData, with the same step and quantity fields but
    /// no formula component or timestamp.
    /// </summary>
    public class CombinedCanisterData
    {
        public int FirstPartSteps;
        public int SecondPartSteps;
        public double DispG;
        public double DispML;
        public SHDGetVolumetricCalibrationResult VolumetricCalibrationData;

        public CombinedCanisterData(SHDGetVolumetricCalibrationResult pVolumetricCalibrationData,
                                    int pFirstPartSteps, int pSecondPartSteps,
                                     double pDispG,double pDispML)
        {

            this.VolumetricCalibrationData = pVolumetricCalibrationData;
            this.FirstPartSteps = pFirstPartSteps;
            this.SecondPartSteps = pSecondPartSteps;
            this.DispG = pDispG;
            this.DispML = pDispML;
        }

    }

    /// <summary>
    /// Elenco degli stati di dispensazione combati mantenuti all'interno del
    /// dispenser.
    /// </summary>
    public class CombinedDispenseDataList : List<CombinedDispenseData>
    {
        /// <summary>
        /// Ritorna l'indice relativo ai dati di dispensazione combinata
        /// della formula non multi canister 
        /// </summary>
        /// <param name="pCircuit"></param>
        /// <param name="pReqMl"></param>
        /// <param name="pReqG"></param>
        /// <returns></returns>
        public int FindDispensedQuantity(int pCircuit, double pReqMl, double pReqG)
        {
            // Returns the first match only, because the loop stops as soon as iFound is set.
            // Requested grams and millilitres are compared with exact double equality, so 10.0 and
            // 10.000001 do not match. A null FormulaComp throws and yields -1, even if a later
            // record would match.
            int iFound = -1;
            try
            {
                for (int i = 0; i < this.Count && iFound < 0; i++)
                {
                    if ((!this[i].FormulaComp.IsMultiCanister) &&
                        (pCircuit == this[i].FormulaComp.Circuit) &&
                        (pReqG == this[i].FormulaComp.ReqG) &&
                        (pReqMl == this[i].FormulaComp.ReqMl))
                    {
                        iFound = i;
                    }
                }
            }
            catch 
            {
                iFound = -1;
            }
            return iFound;
        }

        /// <summary>
        /// Ritorna gli indici delle formule con quantititativi ed
        /// elenco canister (se multi canister).
        /// Gli indici vengono ordinati partendo da formule con piu canister per arrivare
        /// a singoli circuiti (non multi canister).
        /// </summary>
        /// <param name="pColorantCode"></param>
        /// <param name="pReqMl"></param>
        /// <param name="pReqG"></param>
        /// <returns></returns>
        public List<int> FindDispensedQuantity(string pColorantCode, double pReqMl, double pReqG)
        {
            List<int> lList = new List<int>();
            try
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if ((pColorantCode == this[i].FormulaComp.ColorantCode) &&
                        (pReqG == this[i].FormulaComp.ReqG) &&
                        (pReqMl == this[i].FormulaComp.ReqMl))
                    {
                        // A single-circuit match, or the first match of any kind, goes to the end
                        // of the list; multi-canister matches are placed by the scan below.
                        if ((lList.Count==0) || (!this[i].FormulaComp.IsMultiCanister))
                        {
                            lList.Add(i);
                        }else
                        {
                            //cerca in base alla dimensione
                            int iInsertAt=-1;
                            int iCanisterCount = this[i].FormulaComp.CanisterList.Count;
                            // Scans from the end for the insert position: past single-circuit
                            // entries and multi-canister entries that have fewer canisters,
                            // stopping at the first one that has as many or more.
                            for(int j=lList.Count-1;j>=0;j--){
                                if (this[lList[j]].FormulaComp.IsMultiCanister)
                                {
                                    if (iCanisterCount > this[lList[j]].FormulaComp.CanisterList.Count) 
                                    { iInsertAt = j;
                                    }
                                    else break;
                                }else
                                {
                                    iInsertAt = j;
                                }                                
                            }
                            // For example, matches A (single), B (2 canisters), C (3 canisters)
                            // and D (single), in list order, give [A], then [B,A], then [C,B,A],
                            // then [C,B,A,D]. A later match with 2 canisters stops at B, because 2
                            // is not greater than 2, and lands after it: [C,B,E,A,D].
                            if (iInsertAt >= 0)
                            {
                                lList.Insert(iInsertAt, i);
                            }else
                            {
                                lList.Add(i);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // If an exception occurs, the indices added before it are still returned.
            return lList;
        }

        /// <summary>
        /// Ritorna l'indice dell'oggetto componete corrispondente alla 
        /// formula specificata , -1 se non esiste.
        /// </summary>
        /// <param name="pFormulaComp"></param>
        /// <returns></returns>
        public int FindFormulaComp(DispensingFormulaComp pFormulaComp)
        {
            // Single-circuit components go straight to the circuit search. Multi-canister
            // components must match the colorant and quantities, the main Circuit, the canister
            // count and each canister's circuit position by position. The first candidate that
            // passes all checks wins.
            int iFound = -1;
            try{
                if (!pFormulaComp.IsMultiCanister)
                {
                    iFound = this.FindDispensedQuantity(pFormulaComp.Circuit, pFormulaComp.ReqMl,pFormulaComp.ReqG);
                }
                else
                {
                    List<int> lList = this.FindDispensedQuantity(pFormulaComp.ColorantCode, pFormulaComp.ReqMl, pFormulaComp.ReqG);
                    bool bOK = false;
                    for (int i = 0; i < lList.Count && (!bOK); i++)
                    {
                        DispensingFormulaComp lComp = this[lList[i]].FormulaComp;
                        if (lComp.IsMultiCanister && 
                            pFormulaComp.CanisterList.Count == lComp.CanisterList.Count && 
                            lComp.Circuit==pFormulaComp.Circuit)
                        {
                            bOK = true;
                            for (int j = 0;j<pFormulaComp.CanisterList.Count && bOK; j++)
                            {
                                // Canister order matters: circuits [3,5] do not match [5,3]. Two
                                // components with empty canister lists match on the main circuit
                                // alone.
                                bOK= pFormulaComp.CanisterList[j].Circuit == lComp.CanisterList[j].Circuit;
                            }
                            if (bOK)
                            {
                                iFound = lList[i];
                            }
                        }
                    }
                }
            }catch{
                // A null pFormulaComp or null lists in a record end up here, and the method
                // returns -1.
                iFound=-1;
            }
            return iFound;
        }


        /// <summary>
        /// Rimuove gli elementi non utilizzabili da piu di 120 minuti.
        /// </summary>
        public void RemoveOldItems()
        {
            // Uses a default of 120 minutes.
            this.RemoveOldItems(120);
        }

        /// <summary>
        /// Rimuove gli elementi non utilizzabili da piu di n minuti.
        /// </summary>
        /// <param name="pMinutes"></param>
        public void RemoveOldItems(int pMinutes)
        {
            try
            {
                // Walks from the end so that RemoveAt does not shift entries not yet visited. The
                // comparison is strict: with 120 minutes, a record exactly 120 minutes old stays
                // and one 121 minutes old is removed. Removals made before an exception are kept.
                for (int i = this.Count - 1; i >= 0; i--)
                {
                    if ((DateTime.Now - this[i].LastDateTime).TotalMinutes > pMinutes)
                    {
                        this.RemoveAt(i);
                    }
                }
            }
            catch 
            {
            }
        }
    }
}
