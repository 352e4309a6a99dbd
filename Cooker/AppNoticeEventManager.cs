/*
 * Passes application-wide notices from App.NoticeEventDelegate to the registered executors. A lock
 * on the list protects it, rather than the UI dispatcher used by the window managers. For each
 * notice, every enabled executor gets the application singleton, its switch and the notice text as
 * Data. A notice that arrives while the previous run is busy is dropped, and its data is dropped
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rice;

namespace Cooker
{
	public class AppNoticeEventManager : IEventManager
	{
		private readonly List<HandlerExecutor> HandlerExecutors =
			new List<HandlerExecutor>();
		private Task CurrentTask = null;
		public void Attach(HandlerExecutor Executor)
		{
			lock (HandlerExecutors) {
				if (!HandlerExecutors.Contains(Executor)) {
					HandlerExecutors.Add(Executor);
					if (HandlerExecutors.Count == 1) {
						App.NoticeEventDelegate += EventHandler;
					}
				}
			}
		}
		public void Detach(HandlerExecutor Executor)
		{
			lock (HandlerExecutors) {
				HandlerExecutors.Remove(Executor);
				// Unsubscribe when the last executor leaves; the next Attach subscribes again.
				if (HandlerExecutors.Count == 0) {
					App.NoticeEventDelegate -= EventHandler;
					CurrentTask = null;
				}
			}
		}
		public void DetachAll()
		{
			lock (HandlerExecutors) {
				foreach (var x in HandlerExecutors) {
					x.Stop();
				}
				HandlerExecutors.Clear();
			}
			App.NoticeEventDelegate -= EventHandler;
			CurrentTask = null;
		}
		private void EventHandler(NoticeEventArgs nea)
		{
			if ((CurrentTask != null) && !CurrentTask.IsCompleted) {
				return;
			} else {
				CurrentTask = Task.Run(() => {
					List<HandlerExecutor> executors;
					// The copy is taken under the lock inside the task, so it reflects the list
					// when the run begins.
					lock (HandlerExecutors) executors = HandlerExecutors.ToList();
					foreach (var x in executors) {
						var args = new Dictionary<String, Rtype>()
						{
							{"Sender", Rapplication.GetSingleton()},
							{"Switch", x.Switch},
							{"Data", new Rstring(nea.Data)}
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
