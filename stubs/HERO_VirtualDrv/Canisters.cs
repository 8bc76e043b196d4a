// Stand-in for the host framework (HERO_VirtualDrv): the dispenser's canisters. They are kept in
// a plain XML file, Canisters.xml under DataPath, where a user configures external canisters,
// agitation groups and colorant codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HERO_VirtualDrv
{
    public class Canister
    {
        public int Circuit { get; set; }
        public CanisterSettings Settings { get; set; } = new CanisterSettings();
        public CanisterLocalData LocalData { get; set; } = new CanisterLocalData();
        public CanisterAssociation Association { get; set; } = new CanisterAssociation();
    }

    public class CanisterSettings
    {
        public bool IsExternal { get; set; }
        /// <summary>Null for an internal canister</summary>
        public ExternalCanisterData ExtData { get; set; }
    }

    /// <summary>
    /// External canister: a pump refills the canister's internal tank from an outside tank
    /// </summary>
    public class ExternalCanisterData
    {
        /// <summary>1-based agitation group whose output runs the pump; 0 for none</summary>
        public int AgitationGroup { get; set; }
        public double InternalCapacity { get; set; } = 1000;
        public double InternalCurrentLevel { get; set; }
        public double PumpMlPerSec { get; set; } = 10;

        public double InternalCurrentLevelPerc
        {
            get { return InternalCapacity > 0 ? InternalCurrentLevel * 100 / InternalCapacity : 0; }
        }

        public TimeSpan TimeToFull()
        {
            double missing = Math.Max(0, InternalCapacity - InternalCurrentLevel);
            return TimeSpan.FromSeconds(PumpMlPerSec > 0 ? missing / PumpMlPerSec : 0);
        }

        public bool CanDispense(double pMl)
        {
            return InternalCurrentLevel >= pMl;
        }
    }

    public class CanisterLocalData
    {
        public double Capacity { get; set; } = 2000;
        public double CurrentLevel { get; set; } = 2000;

        /// <summary>Lowers the level; an external canister's internal tank goes down too</summary>
        public void HaveDispensed(double pMl)
        {
            CurrentLevel -= pMl;
            if (Owner != null && Owner.Settings.IsExternal && Owner.Settings.ExtData != null)
                Owner.Settings.ExtData.InternalCurrentLevel -= pMl;
        }

        public bool CanDispense(double pMl)
        {
            return CurrentLevel >= pMl;
        }

        [XmlIgnore]
        public Canister Owner { get; set; }
    }

    public class CanisterAssociation
    {
        public string ColorantCode { get; set; } = "";
    }

    public class CanisterList : List<Canister>
    {
        private VDispenser _Parent;

        public CanisterList(VDispenser pParent)
        {
            _Parent = pParent;
        }

        public string FileName
        {
            get { return Path.Combine(_Parent.DataPath, "Canisters.xml"); }
        }

        /// <summary>
        /// Loads the canisters from the file, else makes NumberOfCanisters internal ones, circuits
        /// 1..n
        /// </summary>
        public void InitCanisters()
        {
            Clear();
            if (File.Exists(FileName))
            {
                using (StreamReader reader = new StreamReader(FileName))
                {
                    AddRange((List<Canister>)Serializer().Deserialize(reader));
                }
            }
            else
            {
                for (int i = 1; i <= _Parent.NumberOfCanisters; i++) Add(new Canister { Circuit = i });
            }
            foreach (Canister canister in this) canister.LocalData.Owner = canister;
        }

        public void SaveAll()
        {
            Directory.CreateDirectory(_Parent.DataPath);
            using (StreamWriter writer = new StreamWriter(FileName))
            {
                Serializer().Serialize(writer, new List<Canister>(this));
            }
        }

        public Canister GetItemFromCircuit(int pCircuit)
        {
            Canister canister = Find(c => c.Circuit == pCircuit);
            if (canister == null) throw new ArgumentException("No canister for circuit " + pCircuit);
            return canister;
        }

        private static XmlSerializer Serializer()
        {
            return new XmlSerializer(typeof(List<Canister>), new XmlRootAttribute("Canisters"));
        }
    }

    /// <summary>
    /// Purge settings of the dispenser; the driver only creates them
    /// </summary>
    public class PurgeSettingsList
    {
        public PurgeSettingsList(VDispenser pParent) { }
    }
}
