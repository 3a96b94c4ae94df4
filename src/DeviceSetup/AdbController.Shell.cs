/*
 * Runs commands on an attached Android device over ADB and reads the results. RunAdbAsync prepends
 * "shell" to the caller's arguments and turns transport failures and known Java error text in the
 * output into IOException. GetPropAsync builds on it to read one system property, and
 * CheckX11FirmwareAsync builds on GetPropAsync to compare the build's incremental version with one
 * accepted value. Each of the three async methods is a struct state machine driven by
 * AsyncTaskMethodBuilder. The remaining static helpers are line and component predicates for
 * parsing shell output.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceSetup
{
	public sealed partial class AdbController
	{
		private readonly IRemoteCall adb;

		/// <summary>
		/// Builder.Start runs MoveNext synchronously up to the first await that has not completed,
		/// so the returned task may already be finished or faulted. State -1 means running, 0 means
		/// suspended on the awaiter, and -2 means done.
		/// </summary>
		internal Task<string> RunAdbAsync(params string[] args)
		{
			ShellRunState stateMachine = default(ShellRunState);
			stateMachine.Owner = this;
			stateMachine.Arguments = args;
			stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
			stateMachine.State = -1;
			AsyncTaskMethodBuilder<string> builder = stateMachine.Builder;
			builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		internal Task<string> GetPropAsync(string property)
		{
			GetPropState stateMachine = default(GetPropState);
			stateMachine.Owner = this;
			stateMachine.Property = property;
			stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
			stateMachine.State = -1;
			AsyncTaskMethodBuilder<string> builder = stateMachine.Builder;
			builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		internal Task CheckX11FirmwareAsync()
		{
			FirmwareCheckState stateMachine = default(FirmwareCheckState);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.State = -1;
			AsyncTaskMethodBuilder builder = stateMachine.Builder;
			builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Skips the check when no base snapshot file exists next to the profile's state file.
		/// Otherwise it raises IOException when the snapshot's UgoosAtv value differs from the
		/// profile's.
		/// </summary>
		internal void VerifyBaseSnapshot(DeviceProfile profile)
		{
			string path = Path.Combine(Path.GetDirectoryName(GetStateFilePath(profile)), "ugoos-base-before.json");
			if (!File.Exists(path))
			{
				return;
			}
			RecoveryJournal journal = RecoveryJournal.Load(path);
			journal.Snapshot.RequireSameDevice(profile);
			if (journal.Snapshot.UgoosAtv != profile.UgoosAtv)
			{
				throw new IOException(Localizer.GetMessage("Ugoos.BaseUnknown"));
			}
		}

		internal static bool IsHomeDreamService(string component)
		{
			// Accepts both the fully qualified class name and the short ".HomeDreamService" form
			// of the same component.
			return component == "info.lanbera.home/info.lanbera.home.HomeDreamService" || component == "info.lanbera.home/.HomeDreamService";
		}

		private static bool IsValidComponent(string value)
		{
			// Requires a package part that starts with a letter, then a slash, then a class part
			// that may contain '$' for nested classes. A short form such as "a.b/.X" also passes
			// because the class part allows dots.
			return Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_.]*/[A-Za-z0-9_.$]+$");
		}

		private static string NormalizeComponent(string value)
		{
			return DeviceRules.NormalizeComponent(value.Trim());
		}

		private static bool IsTvLauncherPackage(string line)
		{
			return line.Trim() == "package:com.google.android.tvlauncher";
		}

		private static bool HasContent(string line)
		{
			return line.Trim().Length > 0;
		}

		private static bool IsUappLauncherPackage(string line)
		{
			return line.Trim() == "package:com.uapplication.launcher";
		}

		private static bool IsReadTvListingsPermission(string line)
		{
			return line.Trim() == "permission:android.permission.READ_TV_LISTINGS";
		}

		private static string EnabledValue(string value)
		{
			return "1";
		}

		private static string TrimLine(string line)
		{
			return line.Trim();
		}

		private static bool IsNonEmpty(string value)
		{
			return value.Length > 0;
		}

		private static bool IsNotPackageLine(string line)
		{
			// Returns true for blank lines and for lines with any characters outside letters,
			// digits, '_' and '.', such as spaces or a trailing "=uid".
			return !Regex.IsMatch(line, "^package:[A-Za-z0-9_.]+$");
		}

		private static bool IsPackageLine(string line)
		{
			return line.StartsWith("package:");
		}

		private static string StripPackagePrefix(string line)
		{
			// Removes the 8-character "package:" prefix, so "package:com.x " becomes "com.x".
			// Callers must ensure the line is at least 8 characters long, for example by checking
			// IsPackageLine first.
			return line.Substring(8).Trim();
		}

		private static bool IsBaseApkPath(string path)
		{
			return path.EndsWith("/base.apk");
		}

		private Task<string> GetFocusedWindowAsync()
		{
			// Uses a much shorter first argument to RunAsync than RunAdbAsync's 20000. It also
			// calls RunAsync directly, so none of RunAdbAsync's output error checks apply.
			return adb.RunAsync(3000, new string[2]
			{
				"shell",
				"dumpsys window | grep mCurrentFocus"
			});
		}

		private static bool IsPlayStorePath(string line)
		{
			return line.Trim().StartsWith("com.android.vending/", StringComparison.Ordinal);
		}

		private static bool IsUlauncherCodePath(string line)
		{
			return line.Trim() == "codePath=/system_ext/priv-app/ULauncher";
		}

		private static bool IsExportedEnabled(string line)
		{
			// The flags must open the line. After them the line must end or continue with
			// whitespace, so "enabled=true exported=truex" is rejected.
			return Regex.IsMatch(line, "^enabled=true exported=true(?:\\s|$)");
		}

		private static bool IsNotHomeDreamService(string component)
		{
			return !IsHomeDreamService(component);
		}

		private static bool IsNonRemoteKeysService(string component)
		{
			return component.Length > 0 && component != "info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService";
		}

		private struct ShellRunState : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<string> Builder;

			public AdbController Owner;

			public string[] Arguments;

			public string Output;

			private TaskAwaiter<string> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				string result;
				try
				{
					try
					{
						TaskAwaiter<string> taskAwaiter;
						if (State != 0)
						{
							// The shell keyword goes first, so args {"getprop","x"} become "shell
							// getprop x".
							taskAwaiter = Owner.currentAdb.RunAsync(20000, Enumerable.Concat(new string[1]
							{
								"shell"
							}, Arguments).ToArray()).GetAwaiter();
							if (!taskAwaiter.IsCompleted)
							{
								State = 0;
								Awaiter = taskAwaiter;
								// Stores the awaiter and suspends. MoveNext re-enters through the
								// State == 0 branch when the ADB call completes.
								Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
								return;
							}
						}
						else
						{
							taskAwaiter = Awaiter;
							Awaiter = default(TaskAwaiter<string>);
							State = -1;
						}
						Output = taskAwaiter.GetResult();
						taskAwaiter = default(TaskAwaiter<string>);
					}
					catch (IOException inner)
					{
						// Keeps the original exception as the inner exception and adds the joined
						// command text, so the failing call can be identified.
						throw new IOException("ADB [shell " + string.Join(" ", Arguments) + "]: " + inner.Message, inner);
					}
					// ADB can exit normally while printing a Java exception, so this output text
					// is treated as a failure. The whole output becomes the exception message.
					if (Output.Contains("java.lang.SecurityException") || Output.Contains("Error while accessing provider") || Output.Contains("java.lang.IllegalArgumentException"))
					{
						throw new IOException(Output);
					}
					result = Output;
				}
				catch (Exception exception)
				{
					// Marking the machine finished before SetException stops any further MoveNext
					// from resuming it.
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult(result);
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		private struct GetPropState : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<string> Builder;

			public AdbController Owner;

			public string Property;

			private TaskAwaiter<string> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				string result;
				try
				{
					TaskAwaiter<string> taskAwaiter;
					if (State != 0)
					{
						taskAwaiter = Owner.RunAdbAsync(new string[2]
						{
							"getprop",
							Property
						}).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							State = 0;
							Awaiter = taskAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
							return;
						}
					}
					else
					{
						taskAwaiter = Awaiter;
						Awaiter = default(TaskAwaiter<string>);
						State = -1;
					}
					// Trims the trailing newline that shell output carries, so "abc\n" becomes
					// "abc". Any error raised by RunAdbAsync reaches the caller unchanged.
					result = taskAwaiter.GetResult().Trim();
					taskAwaiter = default(TaskAwaiter<string>);
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult(result);
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		private struct FirmwareCheckState : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public AdbController Owner;

			public string Version;

			public string FirmwareLabel;

			public string StatusCode;

			public DateTime Parsed;

			private TaskAwaiter<string> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					TaskAwaiter<string> taskAwaiter;
					if (State != 0)
					{
						taskAwaiter = Owner.GetPropAsync("ro.build.version.incremental").GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							State = 0;
							Awaiter = taskAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
							return;
						}
					}
					else
					{
						taskAwaiter = Awaiter;
						Awaiter = default(TaskAwaiter<string>);
						State = -1;
					}
					this.Version = taskAwaiter.GetResult();
					taskAwaiter = default(TaskAwaiter<string>);
					// An exact match completes the task with no exception. Every other value ends
					// in the throw below.
					if (this.Version != "250926144031")
					{
						// An empty property means the value could not be found, so it gets its own
						// status code.
						if (this.Version.Length == 0)
						{
							this.FirmwareLabel = Localizer.GetMessage("X11.FirmwareMissing");
							this.StatusCode = "x11_firmware_missing";
						}
						else if (Regex.IsMatch(this.Version, "\\A[0-9]{12}\\z") && DateTime.TryParseExact("20" + this.Version, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out this.Parsed))
						{
							this.FirmwareLabel = string.Format(Localizer.GetMessage("X11.FirmwareFound"), this.Version);
							this.StatusCode = "x11_firmware_unverified " + this.Parsed.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
						}
						else
						{
							this.FirmwareLabel = Localizer.GetMessage("X11.FirmwareUnreadable");
							this.StatusCode = "x11_firmware_unreadable";
						}
						// The message combines the localized finding, the expected value and a
						// bracketed status code, and the status code can be picked out of it.
						throw new IOException(this.FirmwareLabel + " " + string.Format(Localizer.GetMessage("X11.Firmware"), "250926144031") + " [" + this.StatusCode + "]");
					}
				}
				catch (Exception exception)
				{
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}
	}
}
