/*
 * Deploys MSI packages to every machine listed in an XML deployment script, using one thread-pool
 * worker per machine, and fails the activity if any worker recorded a failure. Execute loads the
 * script into the deployDocument field, sets runningWorkers to the machine count and queues
 * DeployToTargetMachine once per machine. Each worker reads its own machine node and the shared
 * DeploymentSteps from that document. Every child step runs as a separate WorkflowApplication that
 * the worker blocks on, so steps on one machine run in order while machines run in parallel.
 * Workers report back only through machineDeployedFailed and the runningWorkers count guarded by
 * workerLocker, which Execute waits on before checking for failure.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.Win32;

namespace TeamDeploy.Activities
{
	[BuildActivity(HostEnvironmentOption.Controller)]
	public sealed class Deploy : CustomActivityBase
	{
		// Define an activity input argument of type string
		[RequiredArgument]
		public InArgument<string> DeployScript { get; set; }

		[RequiredArgument]
		public InArgument<string> KillAppPathFilename { get; set; }

		[RequiredArgument]
		public InArgument<string> RemoteExecutePathFilename { get; set; }

		/// <summary>
		/// Guards runningWorkers, and is the monitor that Execute waits on and that each worker
		/// pulses when it finishes.
		/// </summary>
		private object workerLocker = new object();

		/// <summary>
		/// Held per Deploy instance, so two Deploy activities running at once keep their own
		/// document and counters.
		/// </summary>
		private XmlDocument deployDocument;
		/// <summary>
		/// Number of machine workers that have not yet finished; it is set before any worker is
		/// queued and decremented once by each worker's finally block.
		/// </summary>
		private int runningWorkers;
		/// <summary>
		/// Empty when every machine succeeded; any worker or child completion handler that sees a
		/// failure overwrites it, so after the wait it holds the last failure written.
		/// </summary>
		private string machineDeployedFailed;

		protected override void Execute(CodeActivityContext context)
		{
			// Obtain the runtime value of the input arguments
			string deployScript = context.GetValue(DeployScript);
			string killAppPathFilename = context.GetValue(KillAppPathFilename);
			string remoteExecutePathFilename = context.GetValue(RemoteExecutePathFilename);
			bool ignoreExitCode = false;
			bool.TryParse(context.GetValue(IgnoreExitCode), out ignoreExitCode);

			try
			{
				LogMessage(context, "Start Deploy");

				// Reset per run because the field would otherwise carry a failure over from an
				// earlier run of this activity.
				machineDeployedFailed = string.Empty;
				deployDocument = new XmlDocument();
				deployDocument.Load(deployScript);

				// Each TargetMachine element needs a name attribute; the element's position in
				// this list is what a worker later uses to find it.
				XmlNodeList machineNodes = deployDocument.SelectNodes("DeploymentScript/TargetMachines/TargetMachine");

				// SelectNodes returns an empty list rather than null when nothing matches.
				if (machineNodes.Count == 0)
				{
					throw new ArgumentException("No target machines were specified in the build script.");
				}

				// Set before queuing, so a worker that finishes at once cannot drive the count to
				// zero while other machines are still unqueued.
				runningWorkers = machineNodes.Count;

				for (int targetMachineLoop = 0; targetMachineLoop < machineNodes.Count; targetMachineLoop++)
				{
					// The for-loop variable is shared by all closures, so each iteration takes its
					// own copy; with three machines the workers get 1, 2 and 3 and later read
					// nodes 0, 1 and 2.
					int instance = targetMachineLoop + 1;
					ThreadPoolHelper.QueueUserWorkItem(() => DeployToTargetMachine(instance, remoteExecutePathFilename, killAppPathFilename, context));
				}

				// Waiting under the same lock the workers decrement under means a worker that
				// finished before this point is seen in the count rather than lost as a missed
				// pulse. Monitor.Wait releases the lock while blocked, and the loop rechecks the
				// count after each pulse.
				lock (workerLocker)
				{
					while (runningWorkers > 0)
					{
						Monitor.Wait(workerLocker);
					}
				}

				if (machineDeployedFailed.Length > 0)
				{
					// Raised only after every worker has finished, carrying the one recorded
					// reason.
					throw new Exception("One of the machines failed to deploy. Reason: " + machineDeployedFailed);
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Runs one machine's whole sequence: cleanup of the remote-execution service, kill
		/// processes, then for each MSI node stop the service, uninstall, delete files and folders
		/// (with the first node only), install and start the service. Any exception is recorded
		/// rather than rethrown, and the finally block always releases the waiting Execute.
		/// </summary>
		private void DeployToTargetMachine(int instance, string remoteExecutePathFilename, string killAppPathFilename, CodeActivityContext context)
		{
			// Holds the attribute of the step being processed; it is set before each KillProcess,
			// DeleteFile and DeleteFolder step.
			string deployNodeValue = "";

			try
			{
				// Selected again here rather than passed in, so the worker needs only its 1-based
				// instance number.
				XmlNodeList machineNodes = deployDocument.SelectNodes("DeploymentScript/TargetMachines/TargetMachine");

				XmlNode machineNode = machineNodes[instance - 1];

				// XmlNodeList returns null for an index past the end; the worker then does nothing
				// but still reaches finally and decrements the count.
				if (machineNode != null)
				{
					#region Get Deploy Info

					// A TargetMachine without a name attribute makes this throw, which the catch
					// below records as this machine's failure.
					string targetMachineName = machineNode.Attributes["name"].Value;
					LogMessage(context, "Deploying to TargetMachine: " + targetMachineName);

					XmlNodeList deployNodes = deployDocument.SelectNodes("DeploymentScript/DeploymentSteps/CleanupPsExec");

					// Cleanup runs only when the script has a CleanupPsExec step.
					if (deployNodes.Count > 0)
					{
						// Runs once however many CleanupPsExec elements exist; the elements'
						// contents are not read.
						var task = new CleanupPsExec
									{
										TargetMachine = targetMachineName,
										KillAppPathFilename = killAppPathFilename
									};

						using var waitHandle = new AutoResetEvent(false);
						// Run returns at once; Completed fires on success or termination, logs any
						// TerminationException and sets the event, and WaitOne blocks this worker
						// until then. Failures of this step are logged but do not mark the machine
						// failed.
						new System.Activities.WorkflowApplication(task)
							{
								Completed = delegate(WorkflowApplicationCompletedEventArgs e)
										   {
											   // Show any exceptions to the user.
											   if (e.TerminationException != null)
											   {
												   LogMessage(context, e.TerminationException.Message);
											   }
											   waitHandle.Set();
										   }
							}.Run();
						waitHandle.WaitOne();
					}

					deployNodes = deployDocument.SelectNodes("DeploymentScript/DeploymentSteps/KillProcess");

					if (deployNodes != null)
					{
						foreach (XmlNode deployProcess in deployNodes)
						{
							// Each KillProcess element needs a name attribute giving the process
							// name; IgnoreExitCode "true" is passed to every kill, and a
							// terminated kill is only logged.
							deployNodeValue = deployProcess.Attributes["name"].Value;
							//Kill the remote process
							LogMessage(context, "Killing Process " + deployNodeValue + " on " + targetMachineName);
							var task = new KillProcess
										{
											TargetMachine = targetMachineName,
											KillAppPathFilename = killAppPathFilename,
											ProcessName = deployNodeValue,
											IgnoreExitCode = "true"
										};

							using var waitHandle = new AutoResetEvent(false);
							new System.Activities.WorkflowApplication(task)
								{
									Completed = delegate(WorkflowApplicationCompletedEventArgs e)
											   {
												   // Show any exceptions to the user.
												   if (e.TerminationException != null)
												   {
													   LogMessage(context, e.TerminationException.Message);
												   }
												   waitHandle.Set();
											   }
								}.Run();
							waitHandle.WaitOne();
						}
					}

					deployNodes = deployDocument.SelectNodes("DeploymentScript/DeploymentSteps/MSI");

					#endregion

					#region Uninstall / Install MSI

					bool firstMSI = true;
					// MSI elements are handled in document order, and the whole sequence below
					// runs once per element.
					foreach (XmlNode deployMSI in deployNodes)
					{

						string uninstallProductCode = GetNodeValue(deployMSI, "UninstallProductCode");
						// MSIPathFile is the one required child: if it is missing, the indexer
						// returns null and this throws, failing the machine. The other children
						// default to an empty string through GetNodeValue.
						string msiPathFilename = deployMSI["MSIPathFile"].InnerText;
						string overrideDefaultArgs = GetNodeValue(deployMSI, "OverrideDefaultArgs");
						string extraArgs = GetNodeValue(deployMSI, "ExtraArgs");
						string serviceName = GetNodeValue(deployMSI, "ServiceName");
						string uninstallProductName = GetNodeValue(deployMSI, "UninstallProductName");

						// A stop that terminates is only logged, so the uninstall and install
						// still run.
						if (!string.IsNullOrEmpty(serviceName))
						{
							var task = new StopService
										{
											TargetMachine = targetMachineName,
											ServiceName = serviceName
										};

							LogMessage(context, "Stopping service: " + serviceName + " on " + targetMachineName);
							task.IgnoreExitCode = "true";
							using var waitHandle = new AutoResetEvent(false);
							new System.Activities.WorkflowApplication(task)
								{
									Completed = delegate(WorkflowApplicationCompletedEventArgs e)
											   {
												   // Show any exceptions to the user.
												   if (e.TerminationException != null)
												   {
													   LogMessage(context, e.TerminationException.Message);
												   }
												   waitHandle.Set();
											   }
								}.Run();
							waitHandle.WaitOne();
						}

						// Uninstalling by an explicit product code passes IgnoreExitCode "true",
						// and a termination is only logged.
						if (!string.IsNullOrEmpty(uninstallProductCode))
						{
							LogMessage(context, "Uninstalling " + uninstallProductCode + " usinging remoteExecute " + remoteExecutePathFilename);
							var task = new Uninstall { ProductCode = uninstallProductCode, RemoteExecutePathFilename = remoteExecutePathFilename, TargetMachine = targetMachineName, IgnoreExitCode = "true" };

							using var waitHandle = new AutoResetEvent(false);
							new System.Activities.WorkflowApplication(task)
								{
									Completed = delegate(WorkflowApplicationCompletedEventArgs e)
											   {
												   // Show any exceptions to the user.
												   if (e.TerminationException != null)
												   {
													   LogMessage(context, e.TerminationException.Message);
												   }
												   waitHandle.Set();
											   }
								}.Run();
							waitHandle.WaitOne();
						}

						if (!string.IsNullOrEmpty(uninstallProductName))
						{
							// Product codes are looked up in the target machine's registry; a
							// registry failure throws out to the catch below and fails the
							// machine.
							List<string> productCodes = GetUninstallProductCodes(uninstallProductName, targetMachineName);

							if (productCodes != null && productCodes.Count > 0)
							{
								foreach (var productCode in productCodes)
								{
									LogMessage(context, "Uninstalling " + productCode + " on " + targetMachineName);
									// IgnoreExitCode is not set here, so a non-zero exit from
									// msiexec fails this Uninstall, and the machine with it.
									var task = new Uninstall { ProductCode = productCode, RemoteExecutePathFilename = remoteExecutePathFilename, TargetMachine = targetMachineName };
									using var waitHandle = new AutoResetEvent(false);
									new System.Activities.WorkflowApplication(task)
										{
											Completed = delegate(WorkflowApplicationCompletedEventArgs e)
													   {
														   // Show any exceptions to the user.
														   if (e.TerminationException != null)
														   {
															   LogMessage(context, e.TerminationException.Message);
															   machineDeployedFailed = e.TerminationException.Message;
														   }
														   waitHandle.Set();
													   }
										}.Run();
									waitHandle.WaitOne();
								}
							}
						}

						// These steps run once, with the first MSI node, so they cannot delete what
						// an earlier node installed. They reuse deployNodes, the variable the outer
						// foreach is iterating. That is allowed because the foreach already holds
						// its own enumerator.
						deployNodes = deployDocument.SelectNodes("DeploymentScript/DeploymentSteps/DeleteFile");

						if (deployNodes != null && firstMSI)
						{
							foreach (XmlNode deployFile in deployNodes)
							{
								deployNodeValue = deployFile.Attributes["path"].Value;
								LogMessage(context, "DeleteFiles " + deployNodeValue + " on " + targetMachineName);
								DeleteFiles(targetMachineName, deployNodeValue, remoteExecutePathFilename, context);
							}
						}

						deployNodes = deployDocument.SelectNodes("DeploymentScript/DeploymentSteps/DeleteFolder");

						if (deployNodes != null && firstMSI)
						{
							foreach (XmlNode deployFolder in deployNodes)
							{
								deployNodeValue = deployFolder.Attributes["path"].Value;
								LogMessage(context, "Deleting Folder " + deployNodeValue + " on " + targetMachineName);
								DeleteFolder(targetMachineName, deployNodeValue, remoteExecutePathFilename, context);
							}
						}

						// Cleared after the first node, so the DeleteFile and DeleteFolder steps
						// above are skipped for every later MSI node.
						firstMSI = false;

						// A failed install is logged and marks the machine as failed.
						LogMessage(context, "Installing MSI " + msiPathFilename + " on " + targetMachineName);
						// Install receives an empty string for ExtraArgs and OverrideDefaultArgs
						// when the node has no such children.
						var installTask = new Install
											{
												RemoteExecutePathFilename = remoteExecutePathFilename,
												MSIPathFilename = msiPathFilename,
												ExtraArgs = extraArgs,
												OverrideDefaultArgs = overrideDefaultArgs,
												TargetMachine = targetMachineName
											};

						using var installTaskWaitHandle = new AutoResetEvent(false);
						new System.Activities.WorkflowApplication(installTask)
							{
								Completed = delegate(WorkflowApplicationCompletedEventArgs e)
										   {
											   // Show any exceptions to the user.
											   if (e.TerminationException != null)
											   {
												   LogMessage(context, e.TerminationException.Message);
												   machineDeployedFailed = e.TerminationException.Message;
											   }
											   installTaskWaitHandle.Set();
										   }
							}.Run();
						installTaskWaitHandle.WaitOne();

						// GetNodeValue never returns null, so Length is safe here; StartService
						// runs only when the node named a service, and a failed start is only
						// logged.
						if (serviceName.Length > 0)
						{
							LogMessage(context, "Starting Service " + serviceName + " on " + targetMachineName);
							var startService = new StartService
												{
													TargetMachine = targetMachineName,
													ServiceName = serviceName
												};

							using var waitHandle = new AutoResetEvent(false);
							new System.Activities.WorkflowApplication(startService)
								{
									Completed = delegate(WorkflowApplicationCompletedEventArgs e)
											   {
												   // Show any exceptions to the user.
												   if (e.TerminationException != null)
												   {
													   LogMessage(context, e.TerminationException.Message);
												   }
												   waitHandle.Set();
											   }
								}.Run();
							waitHandle.WaitOne();
						}
					}

					#endregion
				}
			}
			catch (Exception ex)
			{
				// Any exception from the steps above, such as a missing attribute or required
				// child, ends this machine's remaining steps and replaces any earlier recorded
				// message; other machines keep running.
				machineDeployedFailed = ex + "::" + ex.StackTrace;
				LogMessage(context, machineDeployedFailed);
			}
			finally
			{
				// Runs on every path, including an early exception, so Execute's wait ends once
				// each queued worker has finished.
				lock (workerLocker)
				{
					runningWorkers--;
					Monitor.Pulse(workerLocker);
				}
			}
		}

		/// <summary>
		/// Looks up a child by relative XPath and returns its trimmed text, or an empty string when
		/// it is absent; for example, &lt;ServiceName&gt; Svc &lt;/ServiceName&gt; yields Svc.
		/// </summary>
		private static string GetNodeValue(XmlNode parentNode, string nodeName)
		{
			XmlNode node = parentNode.SelectSingleNode(nodeName);

			if (node != null)
			{
				return node.InnerText.Trim();
			}

			return string.Empty;
		}

		private void DeleteFiles(string machineName, string path, string remoteExecutePathFilename, CodeActivityContext context)
		{
			try
			{
				// Double quotes are stripped from the path so it stays one quoted argument, and a
				// null path becomes "". For machine WEB1 and path C:\Logs\*.log this runs \\WEB1
				// -accepteula CMD /C DEL /Q "C:\Logs\*.log" through the remote-execution tool, and
				// /Q keeps DEL from asking for confirmation.
				string arguments = "\\\\" + machineName + " -accepteula CMD /C DEL /Q \"" + (path ?? string.Empty).Replace("\"", "") + "\"";
				using (var remoteExecute = new Process())
				{
					remoteExecute.StartInfo.FileName = remoteExecutePathFilename;
					remoteExecute.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
					remoteExecute.StartInfo.UseShellExecute = false;
					remoteExecute.StartInfo.ErrorDialog = false;
					remoteExecute.StartInfo.CreateNoWindow = true;
					remoteExecute.StartInfo.RedirectStandardOutput = true;
					remoteExecute.StartInfo.Arguments = arguments;
					try
					{
						remoteExecute.Start();
						// Output is read before waiting so the child cannot block on a full pipe;
						// its exit code is not checked, so a failed delete shows only in the
						// logged output.
						string output = remoteExecute.StandardOutput.ReadToEnd();
						remoteExecute.WaitForExit();
						LogMessage(context, "Delete Files Output:" + output);
					}
					catch (Exception ex)
					{
						// log error
						LogMessage(context, ex.ToString());
						// Start failures are logged here and propagate to DeployToTargetMachine,
						// which records them as the machine's failure.
						throw ex;
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		private void DeleteFolder(string machineName, string path, string remoteExecutePathFilename, CodeActivityContext context)
		{
			try
			{
				// Built as in DeleteFiles, with RMDIR /S /Q removing the folder and everything
				// under it without prompting.
				string arguments = "\\\\" + machineName + " -accepteula CMD /C RMDIR /S /Q \"" + (path ?? string.Empty).Replace("\"", "") + "\"";

				using (var remoteExecute = new Process())
				{
					remoteExecute.StartInfo.FileName = remoteExecutePathFilename;
					remoteExecute.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
					remoteExecute.StartInfo.UseShellExecute = false;
					remoteExecute.StartInfo.ErrorDialog = false;
					remoteExecute.StartInfo.CreateNoWindow = true;
					remoteExecute.StartInfo.RedirectStandardOutput = true;
					remoteExecute.StartInfo.Arguments = arguments;
					try
					{
						remoteExecute.Start();

						string output = remoteExecute.StandardOutput.ReadToEnd();
						remoteExecute.WaitForExit();
						LogMessage(context, "Delete Fold Output:" + output);
					}
					catch (Exception ex)
					{
						// log error.
						LogMessage(context, ex.ToString());
						throw ex;
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns the names of uninstall registry subkeys on the target machine whose DisplayName
		/// starts with the given name, ignoring case and surrounding spaces. Both the native and
		/// the Wow6432Node uninstall keys are searched, native entries first.
		/// </summary>
		public List<string> GetUninstallProductCodes(string uninstallProductName, string targetMachine)
		{
			try
			{
				// For " MyApp " the prefix becomes "myapp", which matches a DisplayName such as
				// "MyApp Service" but not "Old MyApp". An empty prefix would match every entry
				// that has a DisplayName; the caller passes only a non-empty name.
				uninstallProductName = uninstallProductName.Trim().ToLower();
				var productCodes = new List<string>();

				// The path to the key where installed applications are located
				// Open the key and return the matching app based on DisplayName
				RegistryKey oRegistryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, targetMachine);
				oRegistryKey = oRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);

				// Open the subkey for the target app
				foreach (string subKeyName in oRegistryKey.GetSubKeyNames())
				{
					var oApplicationKey = oRegistryKey.OpenSubKey(subKeyName, false);
					// Check if key contains value and the app's display name
					// matches what was passed
					if (Array.IndexOf(oApplicationKey.GetValueNames(), "DisplayName") >= 0)
					{
						if (oApplicationKey.GetValue("DisplayName").ToString().ToLower().StartsWith(uninstallProductName))
						{
							// The subkey name itself is what the caller hands to Uninstall as the
							// product code.
							productCodes.Add(subKeyName);
						}
					}
				}

				// Next look in Wow6432Node on 64 bit machines
				oRegistryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, targetMachine);
				oRegistryKey = oRegistryKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", false);

				// OpenSubKey returns null when the Wow6432Node key does not exist, and this second
				// search is then skipped.
				if (oRegistryKey != null)
				{
					// Open the subkey for the target app
					foreach (string subKeyName in oRegistryKey.GetSubKeyNames())
					{
						var oApplicationKey = oRegistryKey.OpenSubKey(subKeyName, false);
						// Check if key contains value and the app's display name
						// matches what was passed
						if (Array.IndexOf(oApplicationKey.GetValueNames(), "DisplayName") >= 0)
						{
							if (oApplicationKey.GetValue("DisplayName").ToString().ToLower().StartsWith(uninstallProductName))
							{
								// A subkey name found under both keys is added twice.
								productCodes.Add(subKeyName);
							}
						}
					}
				}

				return productCodes;
			}
			catch (Exception ex)
			{
				throw;
			}
		}

	}

	/// <summary>
	/// Wraps ThreadPool.QueueUserWorkItem so callers can pass typed delegates; each overload
	/// returns whether the item was queued.
	/// </summary>
	internal class ThreadPoolHelper
	{
		public static bool QueueUserWorkItem(Action callback)
		{
			return ThreadPool.QueueUserWorkItem(o => callback());
		}

		public static bool QueueUserWorkItem<T>(T arg, Action<T> callback)
		{
			return ThreadPool.QueueUserWorkItem(s => callback((T)s), arg);
		}

		public static bool QueueUserWorkItem<T1, T2>(T1 arg1, T2 arg2, Action<T1, T2> callback)
		{
			// The arguments are packed into an anonymous object that travels as the pool's state
			// and is cast back in the single-argument overload before the callback runs.
			return QueueUserWorkItem(new { Arg1 = arg1, Arg2 = arg2 },
									args => callback(args.Arg1, args.Arg2));
		}

		public static bool QueueUserWorkItem<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, Action<T1, T2, T3> callback)
		{
			return QueueUserWorkItem(new { Arg1 = arg1, Arg2 = arg2, Arg3 = arg3 },
									args => callback(args.Arg1, args.Arg2, args.Arg3));
		}

		public static bool QueueUserWorkItem<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, Action<T1, T2, T3, T4> callback)
		{
			return QueueUserWorkItem(new { Arg1 = arg1, Arg2 = arg2, Arg3 = arg3, Arg4 = arg4 },
									args => callback(args.Arg1, args.Arg2, args.Arg3, args.Arg4));
		}
	}
}
