// Stand-in for the picture panel's session: its pictures come from a service that the project does
// not hold, so it keeps the picture box, shows no picture, and a click on a picture does nothing.
using System;
using System.Windows.Controls;

namespace NinjaManagerApp
{
    internal class CommandSession
    {
        private readonly Core core;
        private Image pictureBox;

        internal event Func<bool> ReadyCheck;

        internal CommandSession(Core core)
        {
            this.core = core;
        }

        internal void SetPictureBox(Image picture)
        {
            pictureBox = picture;
        }

        internal void Start()
        {
        }

        internal void OpenPicture()
        {
        }
    }

    internal class ThumbnailInfo
    {
    }
}
