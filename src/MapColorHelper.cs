/*
 * Maps one-byte cluster-map codes from ConstantMapColor to shared WPF brushes. Eight vertical
 * two-stop gradient brushes are built once as static fields and frozen in the static constructor.
 * The two lookup methods only pick one of those brushes, so a given colour always comes back as
 * the same brush object and no brush is created per call. GetColor has two palettes chosen by
 * bPerf, and GetSSDColor has a two-colour palette; in all three, codes that match no case fall
 * back to a default brush.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace IxtaNex
{
    public class MapColorHelper
    {
        #region Defines

        /// <summary>
        /// With the default relative mapping mode these points span the element's bounding box from
        /// top centre to bottom centre. Each gradient therefore runs vertically from its first
        /// colour at the top to its second at the bottom, whatever the cell size.
        /// </summary>
        static readonly Point StartPoint = new Point(0.5, 0);
        static readonly Point EndPoint = new Point(0.5, 1);

        static readonly Brush BlueBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0x42, 0x85, 0xef), Color.FromArgb(0xff, 0x06, 0x38, 0xaf), StartPoint, EndPoint);
        static readonly Brush RedBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0xfc, 0x58, 0x4a), Color.FromArgb(0xff, 0xc5, 0x1a, 0x04), StartPoint, EndPoint);
        static readonly Brush WhiteBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0xfd, 0xfd, 0xfd), Color.FromArgb(0xff, 0xdc, 0xd9, 0xdc), StartPoint, EndPoint);
        static readonly Brush PinkBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0xff, 0xb9, 0xd1), Color.FromArgb(0xff, 0xff, 0x64, 0x9a), StartPoint, EndPoint);
        static readonly Brush GreenBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0x52, 0xf6, 0x5c), Color.FromArgb(0xff, 0x0d, 0xb0, 0x28), StartPoint, EndPoint);
        static readonly Brush YellowBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0xff, 0xe5, 0x4e), Color.FromArgb(0xff, 0xc4, 0x9a, 0x05), StartPoint, EndPoint);
        static readonly Brush LightBlueBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0x33, 0xff, 0xff), Color.FromArgb(0xff, 0x02, 0xc3, 0xcf), StartPoint, EndPoint);
        static readonly Brush GreenWhiteBrush = new LinearGradientBrush(Color.FromArgb(0xff, 0x0d, 0xb0, 0x28), Color.FromArgb(0xff, 0xfd, 0xfd, 0xfd), StartPoint, EndPoint);

        #endregion

        /// <summary>
        /// Freezing makes the brushes immutable and usable from threads other than the one that
        /// created them. Doing it in the static constructor means it finishes before any method can
        /// hand a brush out.
        /// </summary>
        static MapColorHelper()
        {
            BlueBrush.Freeze();
            RedBrush.Freeze();
            WhiteBrush.Freeze();
            PinkBrush.Freeze();
            GreenBrush.Freeze();
            YellowBrush.Freeze();
            LightBlueBrush.Freeze();
            GreenWhiteBrush.Freeze();
        }
        
        /// <summary>
        /// With bPerf true, plain, performance and non-fragmented system, page-file and directory
        /// codes all collapse to blue, fragmented system and page-file codes go to pink, and
        /// fragments go to red. With bPerf false each category gets its own colour.
        /// MftZoneFreeSpaceColor has a case only in the false branch, so with bPerf true it falls
        /// to the default and shows white.
        /// </summary>
        public static Brush GetColor(byte b, bool bPerf)
        {
            if (bPerf)
            {
                switch (b)
                {
                    case ConstantMapColor.SystemFileColor:
                    case ConstantMapColor.PageFileColor:
                    case ConstantMapColor.UsedSpaceColor:
                    case ConstantMapColor.DirectoryColor:
                    case ConstantMapColor.PerformanceColor:
                    case ConstantMapColor.SystemFileColorPerf:
                    case ConstantMapColor.PageFileColorPerf:
                    case ConstantMapColor.DirectoryColorPerf:
                        return BlueBrush;

                    case ConstantMapColor.SystemFileColorFrag:
                    case ConstantMapColor.PageFileColorFrag:
                        return PinkBrush;

                    case ConstantMapColor.FragmentColor:
                    case ConstantMapColor.DirectoryColorFrag:
                        return RedBrush;

                    case ConstantMapColor.FreeSpaceColor:
                        return WhiteBrush;

                    default:
                        return WhiteBrush;
                }
            }
            else
            {
                switch (b)
                {
                    case ConstantMapColor.UsedSpaceColor:
                    case ConstantMapColor.PerformanceColor:
                        return BlueBrush;
                    case ConstantMapColor.DirectoryColor:
                    case ConstantMapColor.DirectoryColorPerf:
                        return LightBlueBrush;
                    case ConstantMapColor.FragmentColor:
                    case ConstantMapColor.DirectoryColorFrag:
                        return RedBrush;
                    case ConstantMapColor.SystemFileColor:
                    case ConstantMapColor.MftZoneFreeSpaceColor:
                    case ConstantMapColor.SystemFileColorFrag:
                    case ConstantMapColor.SystemFileColorPerf:
                        return GreenBrush;
                    case ConstantMapColor.PageFileColor:
                    case ConstantMapColor.PageFileColorFrag:
                    case ConstantMapColor.PageFileColorPerf:
                        return YellowBrush;
                    
                    case ConstantMapColor.FreeSpaceColor:
                        return WhiteBrush;
                    default:
                        return WhiteBrush;
                }
                            
            }
        }
                
        /// <summary>
        /// Every code except FragmentColor returns blue, including FreeSpaceColor, which GetColor
        /// would show white.
        /// </summary>
        public static Brush GetSSDColor(byte b)
        {
            switch (b)
            {
                case ConstantMapColor.FragmentColor:
                    return RedBrush;

                default:
                    return BlueBrush;
            }
        }
    }
}
