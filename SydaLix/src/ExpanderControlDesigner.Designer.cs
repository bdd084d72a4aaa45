using System;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;

namespace SydaLix
{
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    internal class ExpanderControlDesigner : ControlDesigner
    {
        private ExpanderControl MyControl;

        public override void Initialize(System.ComponentModel.IComponent component)
        {
            base.Initialize(component);

            MyControl = (ExpanderControl)component;

            ISelectionService SelectionService = (ISelectionService)GetService(typeof(ISelectionService));
            IComponentChangeService changeService = (IComponentChangeService)GetService(typeof(IComponentChangeService));

            SelectionService.SelectionChanged += new EventHandler(OnSelectionChanged);
            changeService.ComponentRemoving += new ComponentEventHandler(OnComponentRemoving);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
        }

        private void OnComponentRemoving(object sender, ComponentEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            ISelectionService SelectionService = (ISelectionService)GetService(typeof(ISelectionService));
            IComponentChangeService changeService = (IComponentChangeService)GetService(typeof(IComponentChangeService));

            SelectionService.SelectionChanged -= new EventHandler(OnSelectionChanged);
            changeService.ComponentRemoving -= new ComponentEventHandler(OnComponentRemoving);

            base.Dispose(disposing);
        }
    }
}
