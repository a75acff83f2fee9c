public class KitchenBench : BaseObject { }
