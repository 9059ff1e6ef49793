// Stand-in for the Revit API (not Revit): the application that holds the open documents.
// A model file is the stand-in's own small JSON format (see ModelFile), and an .rfa
// family file uses the same format.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<Document> _documents = new();

        public string VersionNumber => "2026";
        public string VersionName => "Autodesk Revit 2026 (stand-in)";
        public double ShortCurveTolerance => 0.00256;
        public Autodesk.Revit.Creation.Application Create { get; } = new();
        public IReadOnlyList<Document> Documents => _documents.ToList();

        public Document OpenDocumentFile(string fileName)
        {
            var path = System.IO.Path.GetFullPath(fileName);
            var existing = _documents.FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var document = ModelFile.Load(this, path);
            _documents.Add(document);
            return document;
        }

        /// <summary>Creates a project from the stand-in's template (levels and the basic types).</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var document = ModelFile.NewProject(this);
            _documents.Add(document);
            return document;
        }

        internal bool CloseDocument(Document document) => _documents.Remove(document);

        internal void SaveDocument(Document document, string path) => ModelFile.Save(document, path);
    }
}
