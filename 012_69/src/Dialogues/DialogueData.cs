using System.Windows;
using System.Windows.Controls;

namespace Acquire
{
}
