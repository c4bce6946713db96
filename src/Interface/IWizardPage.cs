/*
 * Describes one wizard page: title and description, callbacks for entering and finishing,
 * bool-returning handlers for next and back, and its WPF control and child controls.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace RensaTo.Interface
{
    public interface IWizardPage 
    {
        string Title { get; set; }
        string Description { get; set; }

        GenericHandler PageEnter { get; set; }
        PageHandler PageNext { get; set; }
        PageHandler PageBack { get; set; }
        GenericHandler PageFinish { get; set; }

        UserControl UserControl { get; }
        List<Control> Controls { get; }
    }

    public delegate bool PageHandler();
}
