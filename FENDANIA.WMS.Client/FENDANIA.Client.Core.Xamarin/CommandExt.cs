namespace FENDANIA.Client.Core.Xamarin
{
    using System;
    using global::Xamarin.Forms;

    /// <summary>
    /// Xamarin.Forms command whose executable state the core can re-query.
    /// </summary>
    public class CommandExt : Command, ICommandExt
    {
        public CommandExt(Action execute, Func<bool> canExecute) : base(execute, canExecute)
        {
        }

        public CommandExt(Action<object> execute, Func<object, bool> canExecute) : base(execute, canExecute)
        {
        }
    }
}
