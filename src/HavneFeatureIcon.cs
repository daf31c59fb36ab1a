/*
 * Describes one harbour facility that can be toggled for search: its database column, icon base
 * name and title, plus the on and off icon paths that the view shows.
 */
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    public class HavneFeatureIcon : INotifyPropertyChanged
    {
        private bool _active;

        public event PropertyChangedEventHandler PropertyChanged;

        public HavneFeatureIcon()
        {
        }

        public string Field { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }
        public bool IsActiveForSearch
        {
            get
            {
                return _active;
            }
            // Raises change notifications for the flag, its inverse and both icon paths, since all
            // four depend on _active.
            set
            {
                _active = value;
                PropertyChanged.Raise(() => IsActiveForSearch);
                PropertyChanged.Raise(() => IsNotActiveForSearch);
                PropertyChanged.Raise(() => IconFileNameOff);
                PropertyChanged.Raise(() => IconFileNameOn);

            }
        }
        public bool IsNotActiveForSearch
        {
            get
            {
                return !_active;
            }
        }
        public string ImgDirPath { get; set; }

        /// <summary>
        /// Combines ImgDirPath with the base name and a suffix, e.g. FileName "x" gives x1.gif when
        /// on and x0.gif when off; Path.Combine throws if ImgDirPath is null.
        /// </summary>
        public string IconFileNameOn
        {
            get
            {
                return Path.Combine(ImgDirPath, this.FileName + "1.gif");
            }
        }

        public string IconFileNameOff
        {
            get
            {
                return Path.Combine(ImgDirPath, this.FileName + "0.gif");
            }
        }
    }
}
