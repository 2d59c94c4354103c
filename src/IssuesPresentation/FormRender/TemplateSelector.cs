/*
 * Chooses the editor template for each form control by its Type string and, for text boxes, by the
 * bound value's data type. Templates are looked up by key from the container's resources.
 * FormDefinitionsVm holds the form list and the chosen form for the selection dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IssuesProvider;
using IssuesProvider.IrsModel;
using IssuesPresentation.Utils;

namespace IssuesPresentation.FormRender
{
    public class TemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            LabeledControlVM controlVm = item as LabeledControlVM;
            // Items that are not LabeledControlVM, or containers that are not FrameworkElement,
            // get no template.
            if (element == null || controlVm == null)
            {
                return null;
            }

            // The match is exact and case-sensitive, so "Checkbox" is accepted but "CheckBox" is
            // not; any other type falls through to null.
            switch (controlVm.Type)
            {
                case "TextBox":
                {
                    // For example, a TextBox bound to a bool gets the checkbox editor, and one
                    // bound to a double gets the number editor; without a binding or with any
                    // other type it is plain text.
                    if (controlVm.ValueBinding != null)
                    {
                        if (typeof (double) == controlVm.ValueBinding.DataType)
                        {
                            // FindResource throws when the key is missing from the resource tree,
                            // and as gives null when the resource is not a DataTemplate.
                            return element.FindResource("DoubleEditorTemplate") as DataTemplate;
                        }
                        if (typeof (DateTime) == controlVm.ValueBinding.DataType)
                        {
                            return element.FindResource("DateEditorTemplate") as DataTemplate;
                        }
                        if (typeof (bool) == controlVm.ValueBinding.DataType)
                        {
                            return element.FindResource("CheckBoxEditorTemplate") as DataTemplate;
                        }
                    }
                    return element.FindResource("TextEditorTemplate") as DataTemplate;
                }
                case "Checkbox":
                {
                    return element.FindResource("CheckBoxEditorTemplate") as DataTemplate;
                }
                case "SelectList":
                {
                    return element.FindResource("ItemListTemplate") as DataTemplate;
                }
            }

            return null;
        }
    }

    public class FormDefinitionsVm : PropertyObservable
    {
        public List<FormDefinition> FormDefinitions { get; set; }
        /// <summary>
        /// Plain auto-properties, so setting these raises no change notification of their own.
        /// </summary>
        public FormDefinition SelectedFormDefinition { get; set; }
    }
}
