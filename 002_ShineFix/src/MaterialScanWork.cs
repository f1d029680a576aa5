/*
 * Runs one enumerator job in time-sliced steps; starting a new job, finishing the current one or a
 * throw from it disposes the job.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace ShineFix {
	sealed class MaterialScanWork {
		IEnumerator<object> work;
		readonly Stopwatch timer=new Stopwatch();

		internal bool Pending {get{return work!=null;}}

		internal void Start(IEnumerator<object> next) {
			Cancel();
			work=next;
		}

		internal int Step(double budgetMs) {
			int steps=0;
			timer.Restart();
			try {
				// At least one MoveNext runs per call, even with a zero or negative budget.
				while(work!=null && (steps==0 || timer.Elapsed.TotalMilliseconds<budgetMs)) {
					var current=work;
					bool more=current.MoveNext();
					steps++;
					// The reference check stops a job that MoveNext swapped in through Start from
					// being cancelled when the old one ends.
					if(!more && ReferenceEquals(work,current))Cancel();
				}
			} catch {
				Cancel();
				throw;
			} finally {
				timer.Stop();
			}
			return steps;
		}

		internal void Cancel() {
			var current=work;
			work=null;
			if(current!=null)current.Dispose();
		}
	}
}
