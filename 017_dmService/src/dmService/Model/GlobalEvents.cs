
/*
 * A lazily created, process-wide singleton that carries one parameterless event for a pipe
 * disconnect. Code subscribes through Instance and raises the event with
 * FirePipeDisconnectedEvent, which does nothing when no handler is attached.
 */
namespace dmService.Model
{
    public class GlobalEvents
    {
        public delegate void PipeDisconnectedHandler();
        public event PipeDisconnectedHandler PipeDisconnected;

        static GlobalEvents instance;
        private static object locker = new object();

        public static GlobalEvents Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        // The second null test inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        if (instance == null)
                        {
                            instance = new GlobalEvents();
                        }
                    }
                }
                return instance;
            }
        }

        public void FirePipeDisconnectedEvent()
        {
            if (this.PipeDisconnected != null)
                this.PipeDisconnected();
        }
    }
}
