// Stand-in for the Revit UI API (Autodesk.Revit.UI): Revit can't be had here, so this plain
// replacement holds only the members the add-in calls. There is one Revit per process.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>The running Revit session, created by the host.</summary>
    public class UIApplication
    {
        public UIApplication()
        {
            Current = this;
        }

        internal static UIApplication? Current { get; private set; }

        public UIDocument? ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string path) => ActiveUIDocument = new UIDocument(new Document(path));
    }

    public class UIDocument
    {
        internal UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public View? ActiveView => Document.ActiveView;
        public bool IsValidObject => true;
        public Selection.Selection Selection { get; }

        /// <summary>Zooms the view to the elements; there is no picture to zoom here.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        /// <summary>Revit runs the handler in its API context: here at once, on the running session.</summary>
        public void Raise() => handler.Execute(UIApplication.Current ?? throw new InvalidOperationException("Revit is not running."));
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document document;
        private List<ElementId> elementIds = [];

        internal Selection(Document document)
        {
            this.document = document;
        }

        /// <summary>Selects the ids of elements that the document holds; others are ignored.</summary>
        public void SetElementIds(ICollection<ElementId> ids) => elementIds = ids.Where(id => document.GetElement(id) is not null).ToList();

        public ICollection<ElementId> GetElementIds() => elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0
    }

    /// <summary>What Revit hands an external application at startup and shutdown.</summary>
    public class UIControlledApplication;

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application => application;
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet;
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode => mode;
    }
}
