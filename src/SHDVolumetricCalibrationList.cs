/*
 * Turns volumetric calibration results into ordered batches of dispense commands for the board.
 * GetDispensingList sorts the entries by speed and groups consecutive entries that share a speed
 * into one CmdVolumetricDispenseArgs. It then splits any batch that repeats a circuit or holds
 * more than eight components. Every batch gets this list's InitRecTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HERO_VirtualDrv;

namespace JalmeZa
{
    public class SHDVolumetricCalibrationList : List<SHDGetVolumetricCalibrationResult>
    {
        
		private int _InitRecTime = 4;

		public SHDVolumetricCalibrationList() : base()
        {
        }

		public SHDVolumetricCalibrationList(int pInitRecTime): base()
        {
			this._InitRecTime = pInitRecTime;			
		}

		public void SortBySpeed(E_SortingMode pSortingMode)
		{
			if (pSortingMode == E_SortingMode.Seq_ASC)
			{
				this.Sort(SHDGetVolumetricCalibrationResult.CompareBySpeedASC);
			}
			else
			{
				this.Sort(SHDGetVolumetricCalibrationResult.CompareBySpeedDESC);
			}
		}

		public List<CmdVolumetricDispenseArgs> GetDispensingList(E_SortingMode pSortingMode)
		{
			try
			{
				bool multiCanister = false;
				List<CmdVolumetricDispenseArgs> myArr = new List<CmdVolumetricDispenseArgs>() ;
				if (this.Count > 0)
				{
					this.SortBySpeed(pSortingMode);
					CmdVolumetricDispenseArgs myArrPart = new CmdVolumetricDispenseArgs();
					myArr.Add(myArrPart);
					double lastSpeed = -1;
					for (int i = 0; i < this.Count; i++)
					{
						multiCanister = false;
						// An entry expands to one component per canister only when its speed and
						// step lists are non-empty and match the canister count. Otherwise it uses
						// its single Speed and Steps.
						if (this[i].FormulaComp.IsMultiCanister && this[i].SpeedList != null && this[i].StepsList != null && this[i].SpeedList.Count > 0 && this[i].SpeedList.Count == this[i].StepsList.Count && this[i].SpeedList.Count == this[i].FormulaComp.CanisterList.Count)
						{
							multiCanister = true;
						}
						if (!multiCanister)
						{
							// lastSpeed starts at -1 so the first entry fills the batch already
							// created. A new batch opens whenever the speed changes.
							if (lastSpeed >= 0 && lastSpeed != this[i].Speed)
							{
								myArrPart = new CmdVolumetricDispenseArgs();
								myArr.Add(myArrPart);
							}
							myArrPart.Speed = (byte)this[i].Speed;
							myArrPart.InitRecTime = this._InitRecTime;
							lastSpeed = this[i].Speed;
							myArrPart.Add(new CmdVolumetricDispenseComp((byte)this[i].FormulaComp.Circuit, this[i].Steps, i, this[i].FormulaComp.OriginalIndex));
						} 
						else
						{
							for (int j = 0; j < this[i].FormulaComp.CanisterList.Count; j++)
							{
								if (lastSpeed >= 0 && lastSpeed != this[i].SpeedList[j])
								{
									myArrPart = new CmdVolumetricDispenseArgs();
									myArr.Add(myArrPart);
								}
								myArrPart.Speed = (byte)this[i].SpeedList[j];
								myArrPart.InitRecTime = this._InitRecTime;
								lastSpeed = this[i].SpeedList[j];
								myArrPart.Add(new CmdVolumetricDispenseComp((byte)this[i].FormulaComp.CanisterList[j].Circuit, this[i].StepsList[j], i, this[i].FormulaComp.OriginalIndex, j));
							}
						}
					}
					int z = 0;
					bool evaluate = false;
					bool inserted = false;
					// Repeats on one batch until it is clean, moving offenders into a single new
					// batch inserted after it, which is checked when z advances. Example: circuits
					// 1,2,1,3,2 keep 1,2,3 and move 1,2 onward.
					while (z < myArr.Count)
					{
						evaluate = false;
						inserted = false;
						while (!evaluate)
						{	
							
							List<int> evaluateList = new List<int>();
							for (int i = 0; i < myArr[z].Count - 1; i++)
							{
								for (int j = i + 1; j < myArr[z].Count; j++)
								{
									if (myArr[z][i].Circuit == myArr[z][j].Circuit && evaluateList.IndexOf(j) < 0)
									{
										evaluateList.Add(j);
									}
								}
							}

							// Length is handled only once no circuit repeats: components from the
							// ninth onward move out.
							if (evaluateList.Count == 0 && myArr[z].Count > 8)
							{
								for (int i = 8; i < myArr[z].Count; i++)
								{
									evaluateList.Add(i);
								}
							}

							if (evaluateList.Count > 0)
							{
								if (!inserted)
								{
									inserted = true;
									myArr.Insert(z + 1, new CmdVolumetricDispenseArgs());
									myArr[z + 1].Speed = myArr[z].Speed;
									myArr[z + 1].InitRecTime = myArr[z].InitRecTime;
								}
								evaluateList.Sort();
								// Removing from the highest index down keeps lower indexes valid,
								// and inserting at the front preserves the original order.
								for (int i = evaluateList.Count - 1; i >= 0; i--)
								{
									myArr[z + 1].Insert(0, myArr[z][evaluateList[i]]);
									myArr[z].RemoveAt(evaluateList[i]);
								}
							}
							else
							{
								evaluate = true;
							}
						}
						z++;
					}
				}
				return myArr;
			}
			catch (Exception e)
			{
				throw(e);
			}
		}

		public  int InitRecTime
		{
			get { return this._InitRecTime; }
			set { _InitRecTime = value; }
		}
    } 
}
