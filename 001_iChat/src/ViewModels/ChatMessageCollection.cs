using System;
using System.Linq;
using Phoera.Binding;
using Phoera.Binding.Collections;

namespace iChat.ViewModels
{
    /// <summary>
    /// The open chat's messages, sorted by date. Status changes arrive from the connection's
    /// threads and are applied on the UI thread.
    /// </summary>
    public class ChatMessageCollection
    {
        public SortedEventableList<Message> Messages { get; }

        public ChatMessageCollection(SortedEventableList<Message> messages)
        {
            Messages = messages;
        }

        /// <summary>
        /// Date of the oldest loaded message (the list is sorted by date); paging loads the
        /// messages before it.
        /// </summary>
        public DateTime MinDate => Messages.Count == 0 ? DateTime.MinValue : Messages[0].SentDate;

        public Message GetMessageByServerId(long serverId) => Messages.FirstOrDefault(m => m.ServerId == serverId);

        public Message GetMessageByLocalId(long localId) => Messages.FirstOrDefault(m => m.Id == localId);

        public void SetErrorState(long localId)
        {
            Apply(GetMessageByLocalId(localId), m => m.DeliveryStatus = DeliveryStatus.Error);
        }

        public void AssignServerId(long localId, long serverId, DateTime time)
        {
            Apply(GetMessageByLocalId(localId), m =>
            {
                m.ServerId = serverId;
                m.SentDate = time;
                m.DeliveryStatus = DeliveryStatus.Sent;
            });
        }

        public void UpdateLocalStatus(long localId, DeliveryStatus status, DateTime? newTime)
        {
            Apply(GetMessageByLocalId(localId), m => SetStatus(m, status, newTime));
        }

        public void UpdateStatus(long serverId, DeliveryStatus status, DateTime? newTime)
        {
            Apply(GetMessageByServerId(serverId), m => SetStatus(m, status, newTime));
        }

        static void SetStatus(Message m, DeliveryStatus status, DateTime? newTime)
        {
            m.DeliveryStatus = status;
            if (newTime.HasValue)
                m.SentDate = newTime.Value;
        }

        static void Apply(Message m, Action<Message> change)
        {
            if (m != null)
                UIThreadDispatcher.Dispatch(() => change(m));
        }
    }
}
