/*
 * User control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Pelrinor
{
    public partial class SndWaveShapeGraph : UserControl
    {
        public SndWaveShapeGraph()
        {
            InitializeComponent();
        }
    }
}
