/*
 * Base page: subclasses give a Title, and Shown does nothing unless overridden.
 */
using System.Windows;
using System.Windows.Controls;

namespace Mural.Ui;

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Shown() { }
}
