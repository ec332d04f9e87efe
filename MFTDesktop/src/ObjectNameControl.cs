/*
 * A WPF user control for editing an object's name in a text box. It pushes the edited text into
 * the binding source when the box loses focus or when Return is pressed. While keyboard focus is
 * anywhere inside it, the nearest MFTTabView above it has Gathering set to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ObjectNameControl.xaml
    /// </summary>
    public partial class ObjectNameControl : UserControl
    {
        MFTObject m_MFTObject = null;
        /// <summary>
        /// Only a non-null object replaces the DataContext; assigning null leaves the last object
        /// bound.
        /// </summary>
        MFTObject MFTObject
        {
            get { return m_MFTObject; }
            set
            {
                m_MFTObject = value;
                if (m_MFTObject != null)
                   this.DataContext = m_MFTObject;
            }
        }
        public ObjectNameControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Commits the text explicitly through the Text binding; a box without a binding is left
        /// alone.
        /// </summary>
        private void txtObjectName_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            string SPI_Debug = "";
            Keyboard.Focus(this);
            BindingExpression beb = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
            if (beb == null)
                return;
            SPI_Debug = beb.ToString();
            beb.UpdateSource();
        }

        /// <summary>
        /// Return moves keyboard focus to the control and back into the box, so the box loses and
        /// regains keyboard focus while the user keeps typing there.
        /// </summary>
        private void txtObjectName_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            Keyboard.Focus(this);
            Keyboard.Focus((TextBox)sender);
        }

        /// <summary>
        /// Gathering mirrors whether focus is inside this control; the cast holds because
        /// FindParent only returns an element of exactly that type.
        /// </summary>
        private void ObjectNameControl_IsKeyboardFocusWithinChanged(object sender,
            System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var parent = (MFTTabView)FindParent(typeof(MFTTabView));
            if (parent == null)
                return;
            if ((bool)e.NewValue)
                parent.Gathering = true;
            else
                parent.Gathering = false;
        }
        /// <summary>
        /// Matches the exact runtime type, so subclasses are passed over; returns null at the top
        /// of the tree.
        /// </summary>
        private DependencyObject FindParent(Type type)
        {
            var parent = VisualTreeHelper.GetParent(this);
            while (parent != null)
            {
                if (parent.GetType() == type)
                    return parent;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
