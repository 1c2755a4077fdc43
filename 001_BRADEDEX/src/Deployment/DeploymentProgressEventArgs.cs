/*
 * Declares the callback signature for reporting deployment progress with
 * DeploymentClientEventArgs.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRADEDEX.Deployment
{
    public delegate void DeploymentProgressHandler(object sender, DeploymentClientEventArgs e);
}
