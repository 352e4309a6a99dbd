/*
 * Lets handler executors veto the closing of the main window. The first Closing event is always
 * cancelled, and the subscription is swapped to EventHandlerForCancel. Enabled executors then run
 * on a background task, each able to change the Cancel entry. When they finish, the task calls
 * Close again on the dispatcher. That second Closing reaches EventHandlerForCancel, which applies
 * the collected decision and restores EventHandler if executors remain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rice;

namespace Cooker
{
	public class ClosingEventManager : IEventManager
	{
		private readonly List<HandlerExecutor> HandlerExecutors =
			new List<HandlerExecutor>();
		private Task CurrentTask = null;
		public void Attach(HandlerExecutor Executor)
		{
			App.MainWindow.Dispatcher.Invoke(() => {
				if (!HandlerExecutors.Contains(Executor)) {
					HandlerExecutors.Add(Executor);
					if (HandlerExecutors.Count == 1) {
						App.MainWindow.Closing += EventHandler;
					}
				}
			});
		}
		public void Detach(HandlerExecutor Executor)
		{
			App.MainWindow.Dispatcher.Invoke(() => {
				HandlerExecutors.Remove(Executor);
				if (HandlerExecutors.Count == 0) {
					App.MainWindow.Closing -= EventHandler;
					CurrentTask = null;
				}
			});
		}
		public void DetachAll()
		{
			foreach (var x in HandlerExecutors) {
				x.Stop();
			}
			HandlerExecutors.Clear();
			App.MainWindow.Dispatcher.Invoke(() => {
				App.MainWindow.Closing -= EventHandler;
			});
			CurrentTask = null;
		}
		/// <summary>
		/// Holds the decision passed from executor to executor; EventHandlerForCancel applies it to
		/// the second close.
		/// </summary>
		private bool cancel;
		private void EventHandler(object sender, CancelEventArgs cea)
		{
			if ((CurrentTask != null) && !CurrentTask.IsCompleted) {
				return;
			} else {
				cea.Cancel = true;
				App.MainWindow.Dispatcher.Invoke(() => {
					App.MainWindow.Closing -= EventHandler;
					App.MainWindow.Closing += EventHandlerForCancel;
				});
				var executors = HandlerExecutors.ToList();
				CurrentTask = Task.Run(() => {
					cancel = false;
					foreach (var x in executors) {
						var args = new Dictionary<String, Rtype>()
						{
							{"Sender", Rwindow.GetSingleton()},
							{"Switch", x.Switch},
							{"Cancel", new Rbool(cancel)}
						};
						if (x.IsEnabled) {
							x.HandlerBehavior(new Rdictionary(args, "", true));
							// Read the Cancel entry back, so the next executor starts from this
							// value. The last enabled executor decides; disabled ones leave the
							// value unchanged.
							cancel = (bool)(Rbool)args["Cancel"];
						}
					}
					App.MainWindow.Dispatcher.Invoke(() => {
						// Clear the task before calling Close, so that EventHandlerForCancel,
						// raised inside Close, applies cancel instead of refusing the close as
						// still pending.
						CurrentTask = null;
						App.MainWindow.Close();
					});
				});
			}
		}
		private void EventHandlerForCancel(object sender, CancelEventArgs cea)
		{
			// A close requested while the executors are still running is refused outright.
			if (CurrentTask != null) {
				cea.Cancel = true;
				return;
			}
			cea.Cancel = cancel;
			App.MainWindow.Dispatcher.Invoke(() => {
				App.MainWindow.Closing -= EventHandlerForCancel;
				if (HandlerExecutors.Count > 0) App.MainWindow.Closing += EventHandler;
			});
		}
	}
}
