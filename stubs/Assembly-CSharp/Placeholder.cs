public class PlaceholderK {}
