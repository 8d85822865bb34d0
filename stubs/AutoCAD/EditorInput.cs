using System;
using Autodesk.AutoCAD.ApplicationServices;

// AutoCAD stand-in (not AutoCAD): the command line. Messages go to standard output.
namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private readonly Document _document;

        internal Editor(Document document)
        {
            _document = document;
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public void UpdateScreen()
        {
        }
    }
}
