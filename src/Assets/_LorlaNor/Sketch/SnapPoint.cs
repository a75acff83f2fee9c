/* A point that a point being drawn or moved may snap onto (see SnapItems)
 */
public class SnapPoint {
}
