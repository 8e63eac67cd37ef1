/*
 * Provides the empty trailing row of the presets editor, which spans the available width and uses
 * the group's row height.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace TorriTro
{
    /// <summary>
    /// Interaction logic for TransitionMediaPresetsFooterRow.xaml
    /// </summary>
    public partial class CTransitionPresetsFooterRowControl : UserControl
    {
        public TransitionMediaPresetsEditor owner = null;

        public CTransitionPresetsFooterRowControl(TransitionMediaPresetsEditor _owner, CGroup group)
        {
            InitializeComponent();

            // NaN lets the width size to its container instead of fixing it.
            Width = double.NaN;
            Height = group.cmsRowHeight;

            owner = _owner;
        }
    }
}
