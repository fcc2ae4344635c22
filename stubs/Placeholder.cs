// Стенд-ин API хоста: заготовка, растёт по мере того, что вызывает код.
namespace Autodesk.Revit.DB { public class Element { } }
