/*
 * Wraps AutomationProperties.SetAutomationId, which gives a FrameworkElement the id that UI
 * automation tools find it by.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;

namespace Zenvador.Pages;

public static class AutomationIds
{
    public static void Set(FrameworkElement e, string id)
        => AutomationProperties.SetAutomationId(e, id);
}
