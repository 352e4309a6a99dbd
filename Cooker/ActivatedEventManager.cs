/*
 * Passes the main window's Activated event on to the registered handler executors. The manager
 * subscribes to the event only while at least one executor is registered. Attach and Detach change
 * the list on the window's dispatcher thread. On each activation, every enabled executor runs in
 * order on a background task. Each one receives a dictionary holding the window singleton and its
 * own switch. An activation that arrives while the previous run is still going is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Rice;

namespace Cooker
{
	public class ActivatedEventManager : IEventManager
	{
		private readonly List<HandlerExecutor> HandlerExecutors =
			new List<HandlerExecutor>();
		private Task CurrentTask = null;
		public void Attach(HandlerExecutor Executor)
		{
			App.MainWindow.Dispatcher.Invoke(() => {
				if (!HandlerExecutors.Contains(Executor)) {
					HandlerExecutors.Add(Executor);
					// Subscribe only when the count goes from zero to one, so EventHandler is
					// added once; the Contains check above already rejects duplicate executors.
					if (HandlerExecutors.Count == 1) {
						App.MainWindow.Activated += EventHandler;
					}
				}
			});
		}
		public void Detach(HandlerExecutor Executor)
		{
			App.MainWindow.Dispatcher.Invoke(() => {
				HandlerExecutors.Remove(Executor);
				if (HandlerExecutors.Count == 0) {
					App.MainWindow.Activated -= EventHandler;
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
				App.MainWindow.Activated -= EventHandler;
			});
			CurrentTask = null;
		}
		private void EventHandler(object sender, EventArgs e)
		{
			if ((CurrentTask != null) && !CurrentTask.IsCompleted) {
				return;
			} else {
				// Copy the list first, so executors attached or detached during the run don't
				// change the loop.
				var executors = HandlerExecutors.ToList();
				CurrentTask = Task.Run(() => {
					foreach (var x in executors) {
						var args = new Dictionary<String, Rtype>()
						{
							{"Sender", Rwindow.GetSingleton()},
							{"Switch", x.Switch}
						};
						if (x.IsEnabled) {
							x.HandlerBehavior(new Rdictionary(args, "", true));
						}
					}
				});
			}
		}
	}
}
