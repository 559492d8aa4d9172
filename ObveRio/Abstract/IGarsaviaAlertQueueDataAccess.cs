using System;
using System.Collections.Generic;
using System.Threading;
using ObveRio.Models;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ObveRio.Abstract
{
    public interface IGarsaviaAlertQueueDataAccess
    {
        event EventHandler<AlertQueueFullEventArgs> AlertQueueFull;

        string BaseFolder { get; set; }

        IReadOnlyList<AlertType> GetQueueTypes();
        void Upsert(AlertType queueType, AlertSubjectCompromisedUserData data);
        bool Add(AlertType queueType, AlertSubjectCompromisedUserData data);
        AlertSubjectCompromisedUserData GetOneItem(AlertType alertType, string username);
        bool DeleteOneItem(AlertType queueType, string username);
        int DeleteManyItems(AlertType queueType, IEnumerable<string> usernames);
        int CountQueueItems(AlertType queueType);
        void EnumerateQueue(AlertType queueType, Func<AlertSubjectCompromisedUserData, bool> itemFound, CancellationToken cancelToken);
    }
}
