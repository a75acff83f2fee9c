/*
 * Holds the five settings sections as static section data, each with a header text and a height.
 * Sections gathers them into one sequence for an accordion view to enumerate.
 */
using System.Collections.Generic;

public static class SettingSectionHelper
{
    /// <summary>
    /// Equals the number of entries in Sections, but is not derived from it, so the two must be
    /// kept in step by hand.
    /// </summary>
    public const int SectionCount = 5;

    /// <summary>
    /// Each setter returns SectionViewData, so the header text and height of each section are set
    /// in one chained expression.
    /// </summary>
    public static readonly AccordionUI.SectionViewData General = new AccordionUI.SectionViewData().SetHeaderText("General Settings").SetHeight(700f);
    
    public static readonly AccordionUI.SectionViewData Movement = new AccordionUI.SectionViewData().SetHeaderText("Walk Speed").SetHeight(400f);
	
    public static readonly AccordionUI.SectionViewData Lighting = new AccordionUI.SectionViewData().SetHeaderText("Lighting").SetHeight(265f);
    
    public static readonly AccordionUI.SectionViewData VR = new AccordionUI.SectionViewData().SetHeaderText("Virtual Reality").SetHeight(400f);
    
    public static readonly AccordionUI.SectionViewData Advance = new AccordionUI.SectionViewData().SetHeaderText("Advanced Setting").SetHeight(700f);
    
    /// <summary>
    /// Static fields initialize in textual order, so this array must stay below the five sections
    /// it lists; placed above them, it would hold nulls. Enumeration follows array order.
    /// </summary>
    public static IEnumerable<AccordionUI.SectionViewData> Sections = new AccordionUI.SectionViewData[]
                                                                {
                                                                    General,
                                                                    Movement,
                                                                    Lighting,
                                                                    VR,
                                                                    Advance,
                                                                };
}
