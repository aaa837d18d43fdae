using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTPRushCore.Transfer
{
    class TransferWorkerList
    {
        const int MAX_IDLE_WORKER = 10;
        List<TransferWorker> _WorkersListCache = new List<TransferWorker>();
        List<TransferWorker> _WorkingList = new List<TransferWorker>();
        int _activeWorker;

        public List<TransferWorker> GetCachedWorkerList()
        {
            return this._WorkersListCache;
        }

        /// <summary>
        /// Get a transfer worker for transfering file
        ///  1- try to find a worker with same source and target server
        ///  2- try to find a worker with same source and target protocol
        ///  3- try to find a worker with same source or target protocol
        ///  4- create or reuse a worker
        /// </summary>
        /// <param name="transferItem"></param>
        /// <returns></returns>
        public async Task<TransferWorker> GetWorker(Models.TransferItem transferItem)
        {
            // Counts every worker handed out, new or reused. Each one must come back through
            // PushWorker to keep the count right.
            _activeWorker++;
            // A new worker is created only when no idle one is cached. Otherwise a cached one is
            // always reused.
            if (_WorkersListCache.Count == 0)
            {
                TransferWorker transferWorker = new TransferWorker(transferItem);
                _WorkingList.Add(transferWorker);
                return transferWorker;
            }

            //Find best worker with exactly the same source and target server
            foreach (TransferWorker worker in this._WorkersListCache)
            {
                if (worker.SourceServer.IsSameServer(transferItem.SourceServer) && worker.TargetServer.IsSameServer(transferItem.TargetServer))
                {
                    // Removing while iterating works only because the method returns right away.
                    // Continuing the loop would throw.
                    this._WorkersListCache.Remove(worker);
                    this._WorkingList.Add(worker);
                    // An exact server match is handed over without Close, unlike the matches
                    // below.
                    return worker;
                }
            }

            //Find best worker with the same source and target protocol
            foreach (TransferWorker worker in this._WorkersListCache)
            {
                if (worker.SourceServer.Protocol == transferItem.SourceServer.Protocol && worker.TargetServer.Protocol == transferItem.TargetServer.Protocol)
                {
                    // The worker leaves the cache before the await, so another GetWorker call made
                    // during Close cannot pick it as well.
                    this._WorkersListCache.Remove(worker);
                    this._WorkingList.Add(worker);
                    await worker.Close();
                    return worker;
                }
            }

            //Find best worker with the same source or target protocol
            foreach (TransferWorker worker in this._WorkersListCache)
            {
                if ((worker.SourceServer.Protocol == transferItem.SourceServer.Protocol || worker.TargetServer.Protocol == transferItem.TargetServer.Protocol))
                {
                    this._WorkersListCache.Remove(worker);
                    this._WorkingList.Add(worker);
                    await worker.Close();
                    return worker;
                }
            }
            // With no protocol match, the first cached worker is taken. It is the longest idle,
            // since PushWorker appends at the end.
            TransferWorker oldestWorker = this._WorkersListCache[0];
            this._WorkersListCache.Remove(oldestWorker);
            this._WorkingList.Add(oldestWorker);
            await oldestWorker.Close();
            return oldestWorker;
        }

        /// <summary>
        /// Push a transferWorker back into the list
        /// </summary>
        /// <param name="transferWorker"></param>
        public void PushWorker(TransferWorker transferWorker)
        {
            this._activeWorker--;
            this._WorkersListCache.Add(transferWorker);
            this._WorkingList.Remove(transferWorker);
        }

        public int GetActiveWorker()
        {
            return this._activeWorker;
        }
    }
}
