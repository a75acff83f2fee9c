/*
 * Serializable opening prototype that adds a default size to ArchOpeningPrototype.
 */
using System;

[Serializable]
public class ArchEmptyOpeningPrototype : ArchOpeningPrototype
{
    public SizeEvaluator.Axes defaultSize;
}
