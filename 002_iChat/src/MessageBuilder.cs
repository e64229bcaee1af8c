/*
 * Static helpers that each wrap a single request body in a Message envelope, ready for
 * QueueMessage or DoRequests. ContactRequest() sends the same message as ContactRequest(0).
 */
namespace iChat
{
    public static class MessageBuilder
    {
        public static Message ContactRequest()
        {
            return ContactRequest(0);
        }

        public static Message ContactRequest(long lastUpdateTime)
        {
            return new Message { RequestContactList = new RequestContactList { LastUpdateTime = lastUpdateTime } };
        }

        public static Message MessageRequest(long lastKnownId)
        {
            return new Message { RequestNewMessages = new RequestNewMessages { LastKnownId = lastKnownId } };
        }

        public static Message PushToken(string token)
        {
            return new Message { AssignPushData = new AssignPushData { PushToken = token } };
        }

        public static Message RequestDeliveryStatus(long chatId, long startId)
        {
            return new Message { RequestMessagesStatus = new RequestMessagesStatus { ChatId = chatId, StartId = startId } };
        }

        public static Message RequestLastOnline()
        {
            return new Message { RequestLastOnline = new iChat.RequestLastOnline() };
        }

        public static Message UpdateDeliveryStatus(DeliveryStatus status, long[] ids)
        {
            // The collection initializer calls Add on the repeated Ids field, copying every
            // element of the array into the message.
            return new Message { UpdateDeliveryStatus = new iChat.UpdateDeliveryStatus { Status = status, Ids = { ids } } };
        }
    }
}
