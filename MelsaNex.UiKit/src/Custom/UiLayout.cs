/*
 * Sizing rules for any UiElement are written into the LayoutElement that the element exposes as
 * Layout, and the parent layout group reads those values. Each method works through null: when the
 * element or its Layout is null, nothing is set and the same element is returned, so chains keep
 * going. Fixed and Width/Height pin min equal to preferred with no flex. Weight, WeightW and
 * WeightH zero min and preferred and size only by flex. Fill, FillWidth and FillHeight are Weight,
 * WeightW and WeightH with a weight of 1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>
    /// Layout sizing helpers. Width calls touch only the width values and Height calls only
    /// the height values; Weight and Fill set both axes.
    /// </summary>
    public static class UiLayout
    {
        /// <summary>
        /// Min and preferred are set to the same value and both flex values are zeroed, so the
        /// layout group neither shrinks the element below that size nor grows it. For example,
        /// Fixed(80, 24) gives min = preferred = 80 wide and 24 high, with flex 0 on both axes.
        /// </summary>
        public static T Fixed<T>(this T element, float width, float height)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            // Both values go through UiGuard.Finite with a fallback of 0 before they are written.
            width = UiGuard.Finite(width, 0f);
            height = UiGuard.Finite(height, 0f);
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = height;
            layout.flexibleWidth = layout.flexibleHeight = 0f;
            return element;
        }

        /// <summary>
        /// This gives a square, so Fixed(32) is the same as Fixed(32, 32).
        /// </summary>
        public static T Fixed<T>(this T element, float size)
            where T : UiElement
        {
            return element.Fixed(size, size);
        }

        /// <summary>
        /// This delegates to Width, so height values and height flex are left as they were.
        /// </summary>
        public static T FixedW<T>(this T element, float width)
            where T : UiElement
        {
            return element.Width(width);
        }

        /// <summary>
        /// This delegates to Height, so width values and width flex are left as they were.
        /// </summary>
        public static T FixedH<T>(this T element, float height)
            where T : UiElement
        {
            return element.Height(height);
        }

        /// <summary>Set the width only (min/preferred); width flex drops to 0. Height untouched.</summary>
        public static T Width<T>(this T element, float width)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            layout.minWidth = layout.preferredWidth = UiGuard.Finite(width, 0f);
            layout.flexibleWidth = 0f;
            return element;
        }

        /// <summary>Set the height only (min/preferred); height flex drops to 0. Width untouched.</summary>
        public static T Height<T>(this T element, float height)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            layout.minHeight = layout.preferredHeight = UiGuard.Finite(height, 0f);
            layout.flexibleHeight = 0f;
            return element;
        }

        /// <summary>Proportional distribution weight on both axes; clears min and preferred sizes.</summary>
        public static T Weight<T>(this T element, float weight)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            // A negative weight is raised to 0 here, so for example -2 becomes 0 and the element
            // takes no leftover space.
            weight = Mathf.Max(0f, UiGuard.Finite(weight, 0f));
            // With min and preferred at zero, the space is split only by flexible weight. Siblings
            // weighted 2 and 1 get two thirds and one third of the free space.
            layout.minWidth = layout.preferredWidth = 0f;
            layout.minHeight = layout.preferredHeight = 0f;
            layout.flexibleWidth = layout.flexibleHeight = weight;
            return element;
        }

        /// <summary>
        /// Width-only counterpart of Weight, with a default weight of 1. Height values and height
        /// flex are not touched.
        /// </summary>
        public static T WeightW<T>(this T element, float weight = 1f)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            layout.minWidth = layout.preferredWidth = 0f;
            layout.flexibleWidth = Mathf.Max(0f, UiGuard.Finite(weight, 0f));
            return element;
        }

        /// <summary>
        /// Height-only counterpart of Weight. Width values and width flex are not touched.
        /// </summary>
        public static T WeightH<T>(this T element, float weight)
            where T : UiElement
        {
            LayoutElement layout = element?.Layout;
            if (layout == null)
            {
                return element;
            }

            layout.minHeight = layout.preferredHeight = 0f;
            layout.flexibleHeight = Mathf.Max(0f, UiGuard.Finite(weight, 0f));
            return element;
        }

        public static T Fill<T>(this T element)
            where T : UiElement
        {
            return element.Weight(1f);
        }

        public static T FillWidth<T>(this T element)
            where T : UiElement
        {
            return element.WeightW(1f);
        }

        public static T FillHeight<T>(this T element)
            where T : UiElement
        {
            return element.WeightH(1f);
        }
    }
}
