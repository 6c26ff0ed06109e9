/*
 * Event delegate types; one carries VolumeEventArgs, the other plain EventArgs.
 */
using System;

namespace IxtaNex
{
    public delegate void UIVolumeUpdateEventHandler(object sender, VolumeEventArgs e);
    public delegate void UpdateEventHandler(object sender, EventArgs e);
}
