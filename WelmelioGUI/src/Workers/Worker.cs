using System.Windows.Forms;

namespace Welmelio.Workers {
}
