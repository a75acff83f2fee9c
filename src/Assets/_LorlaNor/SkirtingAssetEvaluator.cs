public class SkirtingAssetEvaluator { }
