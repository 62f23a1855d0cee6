/*
 * Declares a two-method contract for views that prepare and close.
 */
using System.Windows.Controls;

namespace CyriDex
{
    public interface IPrivitixUserControlBase
    {
        void Prepare();
        void CloseView();
    }
}
