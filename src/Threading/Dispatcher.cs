/*
 * Queues actions from any thread, each under a caller-chosen Guid, and runs them in FIFO order
 * when Process or ProcessOneCommand is called. Two parallel lists hold the actions and their IDs
 * at the same index, and the action list doubles as the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRATEC.Threading
{
    /// <summary>
    /// synchronous dispatching of actions
    /// </summary>
	public class Dispatcher
	{
        List<Action> itsListActions = new List<Action>();
        List<System.Guid> itsListIds = new List<Guid>();
        /// <summary>
        /// An ID that is already pending is ignored, so repeated dispatches collapse into the first
        /// action. Once that action has run, the ID can be used again.
        /// </summary>
        public void Dispatch(System.Guid theID, Action theAction)
        {
            lock (itsListActions)
            {
                if (!itsListIds.Contains(theID))
                {
                    itsListIds.Add(theID);
                    itsListActions.Add(theAction);
                }
            }
        }
        /// <summary>
        /// Removes the action and its ID at the same index, keeping the two lists aligned.
        /// </summary>
        public void ClearDispatch(Guid theID)
        {
            lock (itsListActions)
            {
                if (itsListIds.Contains(theID))
                {
                    int myIndex = itsListIds.IndexOf(theID);
                    itsListIds.RemoveAt(myIndex);
                    itsListActions.RemoveAt(myIndex);
                }
            }
        }
        /// <summary>
        /// Each action runs outside the lock, so it may Dispatch more work, which this same call
        /// then also runs before returning.
        /// </summary>
        public void Process()
        {
            while (itsListActions.Count > 0)
            {
                Action myCurrentAction = null;
                lock (itsListActions)
                {
                    if (itsListActions.Count == 0)
                        break;
                    myCurrentAction = itsListActions[0];
                    itsListIds.RemoveAt(0);
                    itsListActions.RemoveAt(0);
                }
                myCurrentAction();
            }
        }
        /// <summary>
        /// Runs at most one action and, unlike Process, calls it while holding the lock.
        /// </summary>
        public void ProcessOneCommand()
        {
            int myMaxCommandsProcessed = 1;
            int myCommandsProcessed = 0;

            lock (itsListActions)
            {

                while (itsListActions.Count > 0)
                {
                    Action myCurrentAction = itsListActions[0];
                    itsListIds.RemoveAt(0);
                    itsListActions.RemoveAt(0);
                    myCurrentAction();
                    myCommandsProcessed++;
                    if (myCommandsProcessed >= myMaxCommandsProcessed)
                    {
                        myCommandsProcessed = 0;
                        return;
                    }
                }
            }
        }
	}
}
