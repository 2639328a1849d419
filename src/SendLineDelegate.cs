using System.Text;

namespace HWModules
{
    /*!
    \brief Delegate used to send a line of text
    */
    public delegate void SendLineDelegate(StringBuilder sb);
}
