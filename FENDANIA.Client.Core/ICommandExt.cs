/*
 * Extends ICommand with ChangeCanExecute, which FunctionListBase calls whenever GUISettings runs.
 */
using System.Windows.Input;

namespace FENDANIA.Client.Core
{
    public interface ICommandExt : ICommand
    {        
        void ChangeCanExecute();
    }
}
