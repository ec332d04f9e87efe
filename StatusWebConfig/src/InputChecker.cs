using LandaRia;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SPIAuthentication
{
    /// <summary>
    /// Checks a form's input before it is accepted: every element under the validated panel must
    /// be free of binding validation errors. The first element in error gets the focus and its
    /// error is shown.
    /// </summary>
    internal class InputChecker
    {
        private readonly SPIBase m_cSPI;
        private readonly Window m_Owner;
        private readonly FrameworkElement m_Root;

        public InputChecker(SPIBase cSPI, Window Owner, FrameworkElement Root)
        {
            m_cSPI = cSPI;
            m_Owner = Owner;
            m_Root = Root;
        }

        public bool ValidateOverallState()
        {
            DependencyObject lInError = FindError(m_Root);
            if (lInError == null)
                return true;
            (lInError as UIElement)?.Focus();
            MessageBox.Show(m_Owner, Convert.ToString(Validation.GetErrors(lInError).First().ErrorContent), m_Owner.Title, MessageBoxButton.OK);
            return false;
        }

        private static DependencyObject FindError(DependencyObject Parent)
        {
            if (Validation.GetHasError(Parent))
                return Parent;
            foreach (object Child in LogicalTreeHelper.GetChildren(Parent))
            {
                DependencyObject lFound = Child is DependencyObject lChild ? FindError(lChild) : null;
                if (lFound != null)
                    return lFound;
            }
            return null;
        }
    }

    /// <summary>
    /// The text of an exception for display, as SPIException formats it.
    /// </summary>
    internal static class SPIIntercept
    {
        public static string ExceptionMessage(Exception ex)
        {
            return SPIException.SPI_ExceptionMessage(ex);
        }
    }
}
