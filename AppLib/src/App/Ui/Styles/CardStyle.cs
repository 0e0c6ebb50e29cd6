namespace App.Ui.Styles
{
    /// <summary>
    /// 定义卡片的样式.
    /// </summary>
    class CardStyle
    {
        #region 成员

        /// <summary>
        /// 尺寸.
        /// </summary>
        private int _Size;

        /// <summary>
        /// 标题.
        /// </summary>
        private string _Title;

        /// <summary>
        /// 权重.
        /// </summary>
        private int _Weight;

        /// <summary>
        /// 左边距.
        /// </summary>
        private int _Left;

        /// <summary>
        /// 上边距.
        /// </summary>
        private int _Top;

        /// <summary>
        /// 右边距.
        /// </summary>
        private int _Right;

        /// <summary>
        /// 下边距.
        /// </summary>
        private int _Bottom;

        /// <summary>
        /// 背景颜色.
        /// </summary>
        private Android.Graphics.Color _BackgroundColor;

        /// <summary>
        /// 边框颜色.
        /// </summary>
        private Android.Graphics.Color _BorderColor;

        #endregion

        #region 属性

        /// <summary>
        /// 获取或设置尺寸.
        /// </summary>
        public int Size() => _Size; public void SetSize(int value) => _Size = value;

        /// <summary>
        /// 获取或设置标题.
        /// </summary>
        public string Title() => _Title; public void SetTitle(string value) => _Title = value;

        /// <summary>
        /// 获取或设置权重.
        /// </summary>
        public int Weight() => _Weight; public void SetWeight(int value) => _Weight = value;

        /// <summary>
        /// 获取或设置左边距.
        /// </summary>
        public int Left() => _Left; public void SetLeft(int value) => _Left = value;

        /// <summary>
        /// 获取或设置上边距.
        /// </summary>
        public int Top() => _Top; public void SetTop(int value) => _Top = value;

        /// <summary>
        /// 获取或设置右边距.
        /// </summary>
        public int Right() => _Right; public void SetRight(int value) => _Right = value;

        /// <summary>
        /// 获取或设置下边距.
        /// </summary>
        public int Bottom() => _Bottom; public void SetBottom(int value) => _Bottom = value;

        /// <summary>
        /// 获取或设置背景颜色.
        /// </summary>
        public Android.Graphics.Color BackgroundColor() => _BackgroundColor; public void SetBackgroundColor(Android.Graphics.Color value) => _BackgroundColor = value;

        /// <summary>
        /// 获取或设置边框颜色.
        /// </summary>
        public Android.Graphics.Color BorderColor() => _BorderColor; public void SetBorderColor(Android.Graphics.Color value) => _BorderColor = value;

        /// <summary>
        /// 获取左右边距的总尺寸.
        /// </summary>
        public int HorizontalInset() => _Left + _Right;

        /// <summary>
        /// 获取上下边距的总尺寸.
        /// </summary>
        public int VerticalInset() => _Top + _Bottom;

        #endregion

        #region 方法

        /// <summary>
        /// 初始化时，设置默认值.
        /// </summary>
        public CardStyle()
        {
            // Only Size gets a default here; every other field keeps the C# default. Title starts
            // null, the four margins and Weight start at 0, and both colours start as the zero
            // Color struct, so all four of its channels, alpha included, are 0. Code that reads
            // these before setting them gets those values, not theme or layout defaults. A new
            // card therefore has a HorizontalInset and VerticalInset of 0. The insets are plain
            // int sums with no bounds check: Left 12 and Right 8 give 12 + 8 = 20, and negative
            // margins reduce the total. The sum is unchecked, so very large margins can wrap to a
            // negative value.
            _Size = 1;
        }

        #endregion
    }
}
