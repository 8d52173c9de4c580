using System;
using System.Runtime.InteropServices;

namespace ClientControls
{
	/// <summary>
	/// Keeps the units of the members of a battle room in step, through the engine library's
	/// unit sync. The host collects every member's unit list and hands each joiner the units that
	/// not every member has; those units are disabled.
	/// </summary>
	public class UnitSync
	{
		#region Unitsync dll functions

		[DllImport(".\\Unitsync.dll")]
		public static extern int Init(bool isServer, int id);
		[DllImport(".\\Unitsync.dll", EntryPoint="ProcessUnits")]
		private static extern int ProcessUnits();
		[DllImport(".\\Unitsync.dll")]
		public static extern string GetCurrentList();
		[DllImport(".\\Unitsync.dll", EntryPoint="AddClient")]
		private static extern int NativeAddClient(int id, string unitList);
		[DllImport(".\\Unitsync.dll")]
		public static extern int RemoveClient(int id);
		[DllImport(".\\Unitsync.dll")]
		public static extern string GetClientDiff(int id);
		[DllImport(".\\Unitsync.dll")]
		public static extern void InstallClientDiff(string diff);
		[DllImport(".\\Unitsync.dll", EntryPoint="UnInit")]
		public static extern void Free();
		[DllImport(".\\Unitsync.dll", EntryPoint="GetUnitCount")]
		public static extern int GetUnitCount();
		[DllImport(".\\Unitsync.dll", EntryPoint="GetUnitName")]
		public static extern string GetUnitName(int unit);
		[DllImport(".\\Unitsync.dll", EntryPoint="IsUnitDisabled")]
		private static extern int NativeIsUnitDisabled(int unit);

		#endregion

		public static bool UnitsProcessed()
		{
			return ProcessUnits() == 0;
		}

		public static bool AddClient(int id, string unitList)
		{
			return NativeAddClient(id, unitList) != 0;
		}

		public static bool IsUnitDisabled(int unit)
		{
			return NativeIsUnitDisabled(unit) != 0;
		}
	}
}
