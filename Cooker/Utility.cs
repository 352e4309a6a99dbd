/*
 * Static helpers for the Cooker UI. It creates a RiceManager and invokes signatures on it. Any
 * exception is turned by MakeErrorMessage into a list of labelled lines and shown in a modal
 * warning box instead of being rethrown. It also validates a two-value handler argument queue and
 * reads the main window's DPI scale. Further helpers bring the window to the front through Win32
 * calls, write clipboard text with retries until a timeout, and wrap marked JavaScript in a
 * self-invoking function. Members that touch the window or clipboard run their work through
 * App.MainWindow's dispatcher, so they can be called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using Rice;
using Microsoft.Web;

namespace Cooker {
	public static class Utility {
		/// <summary>
		/// Counter shared by every call in the process, starting at 0; the post-increment means
		/// GetUniqueName("btn") returns "btn0" and then "btn1".
		/// </summary>
		static int UniqueNumberForName = 0;
		public static string GetUniqueName(string prefix) {
			return prefix + (UniqueNumberForName++).ToString();
		}

		/// <summary>
		/// Returns null when the constructor throws, after the user has closed the warning box, so
		/// callers must check for null before using the result.
		/// </summary>
		public static RiceManager MakeRiceManager(string filename) {
			RiceManager riceManager = null;
			List<string> errorMessage = null;
			try {
				riceManager = new RiceManager(filename);
			}
			catch(Exception ee) {
				errorMessage = MakeErrorMessage(ee);
			}
			finally {
				if (errorMessage != null) {
					var messageManager = new MessageManager(errorMessage, MessageBoxButton.OK);
					messageManager.ShowModal(true, MessageBoxImage.Warning, "");
					riceManager = null;
				}
			}
			return riceManager;
		}

		/// <summary>
		/// A null argqueue is replaced by an empty queue, so the signature is invoked with no
		/// arguments. Any failure is shown to the user and swallowed, so the caller gets no signal
		/// that the call failed.
		/// </summary>
		public static void CallMethod(RiceManager riceManager, string signature, Queue<Rtype> argqueue = null) {
			List<string> errorMessage = null;
			try {
				if (argqueue != null) {
					riceManager.Invoke(signature, argqueue);
				}
				else {
					riceManager.Invoke(signature, new Queue<Rtype>());
				}
			}
			catch (Exception ee) {
				errorMessage = MakeErrorMessage(ee);
			}
			finally {
				if (errorMessage != null) {
					var messageManager = new MessageManager(errorMessage, MessageBoxButton.OK);
					messageManager.ShowModal(true, MessageBoxImage.Warning, "");
				}
			}
		}

		/// <summary>
		/// The type tests run top to bottom and the first match decides the builder. An exception
		/// matching none of them gets the generic two-line form from MakeExceptionErrorMessage.
		/// </summary>
		public static List<string> MakeErrorMessage(Exception e) {
			if (e is TokenizerException te) {
				return MakeTokenizerExceptionErrorMessage(te);
			}
			else if (e is ReplicateException re) {
				return MakeReplicateExceptionErrorMessage(re);
			}
			else if (e is RtypeException rte) {
				return MakeRtypeExceptionErrorMessage(rte);
			}
			else if (e is VirtualMachineException vme) {
				return MakeVirtualMachineExceptionErrorMessage(vme);
			}
			else if (e is VirtualMachineNoClassException vmeNc) {
				return MakeVirtualMachineNoClassExceptionErrorMessage(vmeNc);
			}
			else if (e is InterPreterException ipe) {
				return MakeInterPreterExceptionErrorMessage(ipe);
			}
			else if (e is BreterException be) {
				return MakeBreterExceptionErrorMessage(be);
			}
			else if (e is UnknownException ue) {
				return MakeUnknownExceptionErrorMessage(ue);
			}
			else if (e is UserException uue) {
				return MakeUserExceptionErrorMessage(uue);
			}
			else if (e is RiceException riceE) {
				return MakeRiceExceptionErrorMessage(riceE);
			}
			else {
				return MakeExceptionErrorMessage(e);
			}
		}

		/// <summary>
		/// Each builder returns one line per item: localized label text looked up by key, followed
		/// by the value. The shared order is type name, name, message, source file, line number and
		/// line text, and any type-specific lines follow.
		/// </summary>
		static List<string> MakeTokenizerExceptionErrorMessage(TokenizerException te) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + te.TypeName
					, RiceManager.GetMessage("RiceManager_name") + te.Name
					, RiceManager.GetMessage("RiceManager_message") + te.Message
					, RiceManager.GetMessage("RiceManager_souce") + te.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + te.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + te.StringOfLine
					, RiceManager.GetMessage("RiceManager_error_value") + te.Val
				};
		}
		/// <summary>
		/// Beyond the shared lines, this adds the class where the error occurred, the replicated
		/// class, and the name and type of the field involved.
		/// </summary>
		static List<string> MakeReplicateExceptionErrorMessage(ReplicateException re) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + re.TypeName
					, RiceManager.GetMessage("RiceManager_name") + re.Name
					, RiceManager.GetMessage("RiceManager_message") + re.Message
					, RiceManager.GetMessage("RiceManager_souce") + re.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + re.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + re.StringOfLine
					, RiceManager.GetMessage("RiceManager_occurred_class") + re.ClassName
					, RiceManager.GetMessage("RiceManager_cause_class") + re.ReplicatedClassName
					, RiceManager.GetMessage("RiceManager_cause_fieldname") + re.FieldName
					, RiceManager.GetMessage("RiceManager_cause_fieldtype") + re.FieldType
				};
		}
		/// <summary>
		/// Beyond the shared lines, this adds the class, object type, context and signature, giving
		/// ten lines in all.
		/// </summary>
		static List<string> MakeRtypeExceptionErrorMessage(RtypeException re) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + re.TypeName
					, RiceManager.GetMessage("RiceManager_name") + re.Name
					, RiceManager.GetMessage("RiceManager_message") + re.Message
					, RiceManager.GetMessage("RiceManager_souce") + re.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + re.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + re.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + re.ClassName
					, RiceManager.GetMessage("RiceManager_cause_objecttype") + re.ObjectType
					, RiceManager.GetMessage("RiceManager_context") + re.Context
					, RiceManager.GetMessage("RiceManager_signature") + re.Signature
				};
		}
		static List<string> MakeVirtualMachineExceptionErrorMessage(VirtualMachineException vme) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + vme.TypeName
					, RiceManager.GetMessage("RiceManager_name") + vme.Name
					, RiceManager.GetMessage("RiceManager_message") + vme.Message
					, RiceManager.GetMessage("RiceManager_souce") + vme.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + vme.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + vme.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + vme.ClassName
				};
		}
		/// <summary>
		/// Differs from the VirtualMachineException form only by the extra last line naming the
		/// missing class.
		/// </summary>
		static List<string> MakeVirtualMachineNoClassExceptionErrorMessage(VirtualMachineNoClassException vme) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + vme.TypeName
					, RiceManager.GetMessage("RiceManager_name") + vme.Name
					, RiceManager.GetMessage("RiceManager_message") + vme.Message
					, RiceManager.GetMessage("RiceManager_souce") + vme.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + vme.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + vme.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + vme.ClassName
					, RiceManager.GetMessage("RiceManager_no_class") + vme.NoClassName
				};
		}
		static List<string> MakeInterPreterExceptionErrorMessage(InterPreterException ipe) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + ipe.TypeName
					, RiceManager.GetMessage("RiceManager_name") + ipe.Name
					, RiceManager.GetMessage("RiceManager_message") + ipe.Message
					, RiceManager.GetMessage("RiceManager_souce") + ipe.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + ipe.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + ipe.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + ipe.ClassName
				};
		}
		static List<string> MakeBreterExceptionErrorMessage(BreterException be) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + be.TypeName
					, RiceManager.GetMessage("RiceManager_name") + be.Name
					, RiceManager.GetMessage("RiceManager_message") + be.Message
					, RiceManager.GetMessage("RiceManager_souce") + be.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + be.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + be.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + be.ClassName
				};
		}
		/// <summary>
		/// The original exception's type name is inserted as the second line, right after this
		/// wrapper's own type name.
		/// </summary>
		static List<string> MakeUnknownExceptionErrorMessage(UnknownException ue) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + ue.TypeName
					, RiceManager.GetMessage("RiceManager_original_exception") + ue.OriginalExceptionTypeName
					, RiceManager.GetMessage("RiceManager_name") + ue.Name
					, RiceManager.GetMessage("RiceManager_message") + ue.Message
					, RiceManager.GetMessage("RiceManager_souce") + ue.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + ue.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + ue.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + ue.ClassName
				};
		}
		static List<string> MakeUserExceptionErrorMessage(UserException ue) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + ue.TypeName
					, RiceManager.GetMessage("RiceManager_name") + ue.Name
					, RiceManager.GetMessage("RiceManager_message") + ue.Message
					, RiceManager.GetMessage("RiceManager_souce") + ue.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + ue.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + ue.StringOfLine
					, RiceManager.GetMessage("RiceManager_cause_class") + ue.ClassName
				};
		}
		/// <summary>
		/// This form has only the six shared lines and no class line.
		/// </summary>
		static List<string> MakeRiceExceptionErrorMessage(RiceException re) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + re.TypeName
					, RiceManager.GetMessage("RiceManager_name") + re.Name
					, RiceManager.GetMessage("RiceManager_message") + re.Message
					, RiceManager.GetMessage("RiceManager_souce") + re.SourceFile
					, RiceManager.GetMessage("RiceManager_line_number") + re.NumberOfLine.ToString()
					, RiceManager.GetMessage("RiceManager_line_string") + re.StringOfLine
				};
		}

		/// <summary>
		/// Only the .NET type name and message are available here, so the list has two lines.
		/// </summary>
		static List<string> MakeExceptionErrorMessage(Exception ee) {
			return new List<string> {
					RiceManager.GetMessage("RiceManager_exception") + ee.GetType().Name
					, RiceManager.GetMessage("RiceManager_message") + ee.Message
				};
		}

		/// <summary>
		/// Succeeds only when the queue holds exactly two items, a class and then a string. On a
		/// wrong count the queue and both refs are left untouched. On a type mismatch both items
		/// have already been dequeued, so the queue is emptied while the refs keep their old
		/// values.
		/// </summary>
		public static bool ArgumentCheck(Queue<Rtype> argqueue, ref Rclass handleClass, ref Rstring handlerSignature) {
			if(argqueue.Count != 2) {
				return false;
			}
			else {
				var handleClassRtype = argqueue.Dequeue();
				var handlerSignatureRtype = argqueue.Dequeue();
				if (handleClassRtype is Rclass hc && handlerSignatureRtype is Rstring hs) {
					handleClass = hc;
					handlerSignature = hs;
					return true;
				}
				else {
					return false;
				}
			}
		}

		// 表示スケール
		public static double DpiScaleFactorX {
			// M11 is the horizontal device scale of the window's composition target, for example
			// 1.5 at 150% scaling. It falls back to 1.0 while the window has no presentation
			// source yet, such as before it is shown.
			get {
				return App.MainWindow.Dispatcher.Invoke(() => {
					PresentationSource source = PresentationSource.FromVisual(App.MainWindow);
					if (source != null && source.CompositionTarget != null) {
						return source.CompositionTarget.TransformToDevice.M11;
					} else {
						return 1.0d;
					}
				});
			}
		}
		/// <summary>
		/// Vertical counterpart of DpiScaleFactorX, read from M22 with the same 1.0 fallback.
		/// </summary>
		public static double DpiScaleFactorY {
			get {
				return App.MainWindow.Dispatcher.Invoke(() => {
					PresentationSource source = PresentationSource.FromVisual(App.MainWindow);
					if (source != null && source.CompositionTarget != null) {
						return source.CompositionTarget.TransformToDevice.M22;
					} else {
						return 1.0d;
					}
				});
			}
		}

		/// <summary>
		/// Blocks the calling thread for the whole delay; called on the UI thread it freezes the
		/// window for that time.
		/// </summary>
		public static void Delay(int millisec) {
			Task.Delay(millisec).Wait();
		}

		/// <summary>
		/// The length field must hold the struct size before GetWindowPlacement is called. showCmd
		/// is returned as is, and WindowActivate reads 1, 2 and 3 as normal, minimized and
		/// maximized.
		/// </summary>
		static int GetWindowState(IntPtr whnd) {
			var placement = new WINDOWPLACEMENT();
			placement.length = Marshal.SizeOf(placement);
			Win32Api.GetWindowPlacement(whnd, ref placement);
			return placement.showCmd;
		}

		static IntPtr GetWindowHandle(MainWindow mw) {
			var wih = new System.Windows.Interop.WindowInteropHelper(mw);
			return wih.Handle;
		}

		/// <summary>
		/// Attaching this window's thread input to the current foreground thread lets
		/// SetForegroundWindow take effect, since Windows normally limits which thread may change
		/// the foreground. The threads are detached again at the end.
		/// </summary>
		public static void WindowActivate(MainWindow mw) {
			mw.Dispatcher.Invoke(() => {

				IntPtr whnd = GetWindowHandle(mw);

				// dummy only receives the process id from the out parameter and is not used
				// afterwards.
				int foreThreadID, targetThreadID, sWndState, dummy = 0;
				foreThreadID = Win32Api.GetWindowThreadProcessId(Win32Api.GetForegroundWindow(), out dummy);
				targetThreadID = Win32Api.GetWindowThreadProcessId(whnd, out dummy);
				Win32Api.AttachThreadInput(targetThreadID, foreThreadID, true);

				sWndState = GetWindowState(whnd);
				if (sWndState == 1) {   // Normal
					Win32Api.SetForegroundWindow(whnd);
				}
				else if (sWndState == 3) {   // Maximized
					Win32Api.SetForegroundWindow(whnd);
				}
				else if (sWndState == 2) {  // Minimized
					Win32Api.ShowWindow(whnd, 4);
					Win32Api.SetForegroundWindow(whnd);
				}

				Win32Api.AttachThreadInput(targetThreadID, foreThreadID, false);
			});
		}

		/// <summary>
		/// Clipboard.SetText can throw while another process holds the clipboard, so the call is
		/// retried in a tight loop. It gives up only after AppStatus.ClipboardTimeOut milliseconds.
		/// Because the loop runs inside Dispatcher.Invoke, the UI thread stays busy for the whole
		/// retry period.
		/// </summary>
		public static void SetClipboardText(string text, VirtualMachine vm = null) {
			App.MainWindow.Dispatcher.Invoke(() => {
				var start = DateTime.Now;
				while (true) {
					try {
						Clipboard.SetText(text);
						break;
					}
					catch {
						// When a VirtualMachine is supplied, the timeout becomes a script-level
						// exception built by vm; otherwise a plain TimeoutException with the same
						// localized message is thrown.
						if ((DateTime.Now - start).TotalMilliseconds > AppStatus.ClipboardTimeOut) {
							if (vm != null) {
								throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_CLIPBOARDTimeOut"), "Cooker_CLIPBOARDTimeOut");
							}
							else {
								throw new TimeoutException(RiceManager.GetMessage("Cooker_CLIPBOARDTimeOut"));
							}
						}
						continue;
					}
				}
			});
		}

		/// <summary>
		/// "N" format gives 32 hex digits with no hyphens.
		/// </summary>
		public static string Unique() {
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Without RegexOptions.Multiline, ^ anchors to the start of the whole script, so the
		/// marker counts only before the first code, with optional leading whitespace.
		/// </summary>
		static readonly Regex immedPatt = new Regex(@"^\s*///immed", RegexOptions.Compiled);
		static readonly Regex asyncPatt = new Regex(@"^\s*///async", RegexOptions.Compiled);

		/// <summary>
		/// JavaScriptに/// immedが指定されていたらfunction()を付ける
		/// </summary>
		/// <param name="jsc"></param>
		/// <returns></returns>
		public static bool ComplementJS(ref string jsc) {
			// Returns true when the script was wrapped. For example, "///immed\nreturn 1;" becomes
			// "(function(token) {///immed\nreturn 1;}(\"...\"));" with AppStatus.Unique passed in
			// as token. The marker line stays inside the body as a JavaScript comment.
			if (immedPatt.IsMatch(jsc)) { 
				jsc = "(function(token) {" + jsc + "}(\"" + AppStatus.Unique + "\"));";
				return true; 
			} else if (asyncPatt.IsMatch(jsc)) { 
				jsc = "(async function(token) {" + jsc + "}(\"" + AppStatus.Unique + "\"));";
				return true; 
			} else { 
				return false; 
			}
		}
	}
}
