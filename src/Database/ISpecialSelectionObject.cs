// A selection object with its own selection menu (stairs, columns, beams, skirting).
public interface ISpecialSelectionObject : ISelectionObject
{
}
