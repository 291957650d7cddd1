/*
 * Declares gscallviewer, an empty class with no fields or methods.
 */
using System.Windows.Forms;

namespace ZY_viewer
{
    class gscallviewer
    {
    }
}
