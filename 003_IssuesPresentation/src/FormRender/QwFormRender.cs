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
            FrameworkElement elemnt = container as FrameworkElement;
            LabeledControlVM piwm = item as LabeledControlVM;
            if (elemnt == null || piwm == null)
            {
                return null;
            }

            switch (piwm.Type)
            {
                case "TextBox":
                {
                    if (piwm.ValueBinding != null)
                    {
                        if (typeof (double) == piwm.ValueBinding.DataType)
                        {
                            return elemnt.FindResource("DoubleEditorTemplate") as DataTemplate;
                        }
                        if (typeof (DateTime) == piwm.ValueBinding.DataType)
                        {
                            return elemnt.FindResource("DateEditorTemplate") as DataTemplate;
                        }
                        if (typeof (bool) == piwm.ValueBinding.DataType)
                        {
                            return elemnt.FindResource("CheckBoxEditorTemplate") as DataTemplate;
                        }
                    }
                    return elemnt.FindResource("TextEditorTemplate") as DataTemplate;
                }
                case "Checkbox":
                {
                    return elemnt.FindResource("CheckBoxEditorTemplate") as DataTemplate;
                }
                case "SelectList":
                {
                    return elemnt.FindResource("ItemListTemplate") as DataTemplate;
                }
            }

            return null;
        }
    }

    public class FormDefinitionsVm : PropertyObservable
    {
        public List<FormDefinition> FormDefinitions { get; set; }
        public FormDefinition SelectedFormDefinition { get; set; }
    }
}
