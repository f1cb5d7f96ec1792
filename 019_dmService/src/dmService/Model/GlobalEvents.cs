/*
 * Keeps one process-wide object, created lazily under a lock with a second null check so
 * concurrent first calls make only one, through which code can subscribe to PipeDisconnected and
 * raise it with FirePipeDisconnectedEvent.
 */
namespace dmService.Model
{
    public class GlobalEvents
    {
        public delegate void PipeDisconnectedHandler();
        public event PipeDisconnectedHandler PipeDisconnected;
        public void FirePipeDisconnectedEvent()
        {
            // With no subscribers the event is null and nothing is raised.
            if (this.PipeDisconnected != null)
                PipeDisconnected();
        }

        private static GlobalEvents instance;
        private static object locker = new object();
        public static GlobalEvents Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new GlobalEvents();
                        }
                    }
                }
                return instance;
            }
        }
    }
}
