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

		[DllImport(".\\Unitsync.dll", EntryPoint="Init")]
		private static extern int NativeInit(bool isServer, int id);
		[DllImport(".\\Unitsync.dll", EntryPoint="ProcessUnits")]
		private static extern int ProcessUnits();
		[DllImport(".\\Unitsync.dll", EntryPoint="GetCurrentList")]
		private static extern string NativeGetCurrentList();
		[DllImport(".\\Unitsync.dll", EntryPoint="AddClient")]
		private static extern int NativeAddClient(int id, string unitList);
		[DllImport(".\\Unitsync.dll", EntryPoint="RemoveClient")]
		private static extern int NativeRemoveClient(int id);
		[DllImport(".\\Unitsync.dll", EntryPoint="GetClientDiff")]
		private static extern string NativeGetClientDiff(int id);
		[DllImport(".\\Unitsync.dll", EntryPoint="InstallClientDiff")]
		private static extern void NativeInstallClientDiff(string diff);
		[DllImport(".\\Unitsync.dll", EntryPoint="UnInit")]
		private static extern void UnInit();
		[DllImport(".\\Unitsync.dll", EntryPoint="GetUnitCount")]
		public static extern int GetUnitCount();
		[DllImport(".\\Unitsync.dll", EntryPoint="GetUnitName")]
		public static extern string GetUnitName(int unit);
		[DllImport(".\\Unitsync.dll", EntryPoint="IsUnitDisabled")]
		private static extern int NativeIsUnitDisabled(int unit);

		#endregion

		public static void Init(bool isServer, int id)
		{
			NativeInit(isServer, id);
		}

		public static bool UnitsProcessed()
		{
			return ProcessUnits() == 0;
		}

		public static string GetCurrentList()
		{
			return NativeGetCurrentList();
		}

		public static bool AddClient(int id, string unitList)
		{
			return NativeAddClient(id, unitList) != 0;
		}

		public static void RemoveClient(int id)
		{
			NativeRemoveClient(id);
		}

		public static string GetClientDiff(int id)
		{
			return NativeGetClientDiff(id);
		}

		public static void InstallClientDiff(string diff)
		{
			NativeInstallClientDiff(diff);
		}

		public static bool IsUnitDisabled(int unit)
		{
			return NativeIsUnitDisabled(unit) != 0;
		}

		public static void Free()
		{
			UnInit();
		}
	}
}
