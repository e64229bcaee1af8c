// Stand-in for Phoera.Binding's UIThreadDispatcher: runs actions on the UI thread given by Init.
using System;

namespace Phoera.Binding
{
    public static class UIThreadDispatcher
    {
        static Func<bool> needDispatch = () => false;
        static Action<Action> dispatch = a => a();

        public static void Init(Func<bool> needDispatch, Action<Action> dispatch)
        {
            UIThreadDispatcher.needDispatch = needDispatch;
            UIThreadDispatcher.dispatch = dispatch;
        }

        public static void Dispatch(Action action)
        {
            if (needDispatch())
                dispatch(action);
            else
                action();
        }

        internal static void Run(Action action, bool needUiDispatch)
        {
            if (needUiDispatch)
                Dispatch(action);
            else
                action();
        }
    }
}
