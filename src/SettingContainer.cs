/*
 * Declares a delegate type following the usual sender-plus-EventArgs event handler shape.
 */
using System;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Plain EventArgs carries no data, so handlers learn only which sender raised it.
    /// </summary>
    public delegate void ChangedEventHandler(object sender, EventArgs e);
}
