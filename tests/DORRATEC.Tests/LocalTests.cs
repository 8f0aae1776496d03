/*
 * Runs without any network. It covers the Dispatcher's per-ID queueing and clearing, including
 * while another thread is processing. It also covers the SessionServer data store under two
 * concurrent writers with no Start, the blocking ProducerConsumerQueue, and the growth of a bounds
 * box by points and by boxes. Each test builds its own objects, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORRATEC.Network;
using DORRATEC.Threading;
using DORRATEC.Unity;
using UnityEngine;
using Xunit;

namespace DORRATEC.Tests
{
	public class LocalTests
	{
		[Fact]
		public void DispatcherRunsOneActionPerIDInOrder()
		{
			Dispatcher myDispatcher = new Dispatcher();
			List<int> myRun = new List<int>();
			Guid myFirst = Guid.NewGuid(), mySecond = Guid.NewGuid(), myThird = Guid.NewGuid();
			myDispatcher.Dispatch(myFirst, () => myRun.Add(1));
			myDispatcher.Dispatch(myFirst, () => myRun.Add(99)); // same ID: dropped
			myDispatcher.Dispatch(mySecond, () => myRun.Add(2));
			myDispatcher.Dispatch(myThird, () => myRun.Add(3));
			// Clearing removes the pending action for that ID before Process reaches it, so 2
			// never appears.
			myDispatcher.ClearDispatch(mySecond);
			// Process runs every pending action in the order it was dispatched: 1, then 3.
			myDispatcher.Process();
			Assert.Equal(new[] { 1, 3 }, myRun);

			myDispatcher.Dispatch(myFirst, () => myRun.Add(4)); // the ID is free again
			myDispatcher.Dispatch(mySecond, () => myRun.Add(5));
			// ProcessOneCommand runs only the oldest pending action, so 4 runs now and 5 waits for
			// the next call.
			myDispatcher.ProcessOneCommand();
			Assert.Equal(new[] { 1, 3, 4 }, myRun);
			myDispatcher.ProcessOneCommand();
			Assert.Equal(new[] { 1, 3, 4, 5 }, myRun);
		}

		[Fact]
		public async Task DispatcherClearsWhileAnotherThreadProcesses()
		{
			Dispatcher myDispatcher = new Dispatcher();
			// Even slots count the runs of kept actions and odd slots the runs of cleared ones;
			// 100000 slots make 50000 pairs, so clearing and processing overlap many times.
			int[] myRuns = new int[100000];
			Task myProducer = Task.Run(() =>
			{
				for (int i = 0; i < myRuns.Length; i += 2)
				{
					int myKept = i, myCleared = i + 1;
					Guid myClearedID = Guid.NewGuid();
					myDispatcher.Dispatch(Guid.NewGuid(), () => myRuns[myKept]++);
					myDispatcher.Dispatch(myClearedID, () => myRuns[myCleared]++);
					// Clearing right after dispatching races the processing loop, so an odd slot
					// may be 0 or 1; only the even slots are checked.
					myDispatcher.ClearDispatch(myClearedID);
				}
			});
			// The main thread processes while the producer works. The final Process after the
			// await picks up whatever was queued last.
			while (!myProducer.IsCompleted)
				myDispatcher.Process();
			await myProducer;
			myDispatcher.Process();
			for (int i = 0; i < myRuns.Length; i += 2)
				Assert.True(myRuns[i] == 1, "the kept action " + i + " ran " + myRuns[i] + " times");
		}

		[Fact]
		public void SessionStoreKeepsWhatTwoThreadsAdd()
		{
			// Two hundred rounds raise the chance of hitting an interleaving in which concurrent
			// AddData calls lose bytes.
			for (int myRound = 0; myRound < 200; myRound++)
			{
				SessionServer myServer = new SessionServer(32100, 32101, 1); // not started: the store grows while both add
				using Barrier myStart = new Barrier(2);
				Task.WaitAll(Task.Run(() => Add(0)), Task.Run(() => Add(1)));
				void Add(byte theByte)
				{
					// The barrier releases both tasks together, so their 1000 calls each overlap
					// instead of running one after the other.
					myStart.SignalAndWait();
					for (int i = 0; i < 1000; i++)
						myServer.AddData(new[] { theByte });
				}
				byte[] myData = myServer.GetCurrentData();
				// Counting each byte value checks that nothing was lost or duplicated: 1000 zeros
				// and 1000 ones. The order between the two threads is not checked.
				Assert.Equal(new[] { 1000, 1000 }, new[] { myData.Count(myByte => myByte == 0), myData.Count(myByte => myByte == 1) });
			}
		}

		[Fact]
		public async Task QueueDequeueWaitsForTheProducer()
		{
			ProducerConsumerQueue<string> myQueue = new ProducerConsumerQueue<string>();
			// Dequeue blocks on an empty queue; after 300 ms the consumer must still be waiting.
			Task<string> myConsumer = Task.Run(() => myQueue.Dequeue());
			await Task.Delay(300);
			Assert.False(myConsumer.IsCompleted);
			myQueue.Enqueue("first");
			myQueue.Enqueue("second");
			// The waiting consumer gets the first item and the second stays queued, so items leave
			// in FIFO order; WaitAsync limits the wait to five seconds.
			Assert.Equal("first", await myConsumer.WaitAsync(TimeSpan.FromSeconds(5)));
			Assert.Equal("second", myQueue.Dequeue());
		}

		[Fact]
		public void BoundsGrowByPointsAndBoxes()
		{
			DORRATECBounds myBounds = new DORRATECBounds();
			// A new bounds starts empty, and the first point becomes a zero-size box at that point
			// rather than a box grown from the origin.
			Assert.True(myBounds.Empty);
			myBounds.Encapsulate(new Vector3(1, 2, 3));
			Assert.False(myBounds.Empty);
			Assert.Equal(new Vector3(1, 2, 3), myBounds.center);
			myBounds.Encapsulate(new Vector3(3, -2, 3));
			// Points (1,2,3) and (3,-2,3) give a min of (1,-2,3) and a max of (3,2,3), so the
			// center is (2,0,3) and the size is (2,4,0).
			Assert.Equal(new Vector3(2, 0, 3), myBounds.center);
			Assert.Equal(new Vector3(2, 4, 0), myBounds.size);

			// The added box spans -1..1 on each axis. Joined with the previous x 1..3, y -2..2, z
			// 3..3, the union is -1..3, -2..2, -1..3: center (1,0,1), size (4,4,4).
			myBounds.Encapsulate(new DORRATECBounds(new Vector3(0, 0, 0), new Vector3(2, 2, 2)));
			Assert.Equal(new Vector3(1, 0, 1), myBounds.center);
			Assert.Equal(new Vector3(4, 4, 4), myBounds.size);
			Assert.Equal(new Vector3(2, 2, 2), myBounds.extents);
			// Encapsulating an empty bounds leaves the size unchanged, so an empty box does not
			// pull in the origin.
			myBounds.Encapsulate(new DORRATECBounds());
			Assert.Equal(new Vector3(4, 4, 4), myBounds.size);

			myBounds.Clear();
			Assert.True(myBounds.Empty);
			myBounds.Encapsulate(new Vector3(5, 5, 5)); // the old box is gone
			Assert.Equal(new Vector3(5, 5, 5), myBounds.center);
			Assert.Equal(new Vector3(0, 0, 0), myBounds.size);
		}

		[Fact]
		public void EmptyBoundsTakeTheEncapsulatedBox()
		{
			DORRATECBounds myBounds = new DORRATECBounds();
			// An empty bounds takes the encapsulated box as it is, both center and size.
			myBounds.Encapsulate(new DORRATECBounds(new Vector3(1, 1, 1), new Vector3(2, 4, 6)));
			Assert.Equal(new Vector3(1, 1, 1), myBounds.center);
			Assert.Equal(new Vector3(2, 4, 6), myBounds.size);
		}
	}
}
