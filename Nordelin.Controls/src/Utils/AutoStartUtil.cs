/*
 * Writes, checks and removes a per-user autostart entry under the current user's Windows Run
 * registry key. The parameterless overloads take the value name from the program's file name and
 * the command from its full path plus an autostart switch, then pass both to the explicit
 * overloads.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.IO;

namespace Nordelin.Controls.Utils
{
	public static class AutoStartUtil
	{
		private const String RUN_LOCATION = @"Software\Microsoft\Windows\CurrentVersion\Run";

		/// <summary>
		/// The program that was started; a host without one (a test runner) names this library.
		/// </summary>
		private static string ProgramPath
		{
			get { return (Assembly.GetEntryAssembly() ?? typeof(AutoStartUtil).Assembly).Location; }
		}

		private static string GetAutoStartValue()
		{
			// For example, a program at C:\App\tool.exe gives the command "C:\App\tool.exe
			// /autostart" under the value name "tool.exe".
			return ProgramPath + " /autostart";
		}

		public static void SetAutoStart()
		{
			SetAutoStart(Path.GetFileName(ProgramPath), GetAutoStartValue());
		}

		public static void UnSetAutoStart()
		{
			UnSetAutoStart(Path.GetFileName(ProgramPath));
		}

		public static bool IsAutoStartEnabled()
		{
			return IsAutoStartEnabled(Path.GetFileName(ProgramPath), GetAutoStartValue());
		}

		public static void SetAutoStart(String valueName, String command)
		{
			using (RegistryKey key =
				Registry.CurrentUser.CreateSubKey(RUN_LOCATION))
			{
				if (key == null)
					throw new Exception("registry key not found: " + RUN_LOCATION);
				key.SetValue(valueName, command);
			}
		}

		public static bool IsAutoStartEnabled(String valueName, String command)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_LOCATION))
			{
				// A missing Run key means no entry, so the check reports false and does not create
				// the key.
				if (key == null)
					return false;

				string value = (string)key.GetValue(valueName);
				if (value == null)
					return false;

				// Plain string equality is case-sensitive, so an entry with a different path,
				// casing or switch counts as disabled.
				return value == command;
			}
		}

		public static void UnSetAutoStart(String valueName)
		{
			using (RegistryKey key =
				Registry.CurrentUser.CreateSubKey(RUN_LOCATION))
			{
				if (key == null)
					throw new Exception("registry key not found: " + RUN_LOCATION);
				// An entry that is already absent is left so, and unsetting twice does nothing.
				key.DeleteValue(valueName, false);
			}
		}
	}
}
