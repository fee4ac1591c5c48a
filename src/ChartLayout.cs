#region Public Classes
#region Chart Layout Class
  /// <summary>
  /// Plain field holder; SetId is its only behaviour and assigns without checks.
  /// </summary>
  public sealed class ChartLayout
  {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    public int Step;
    public int Scale;
    public bool IsSelected;
    public int Position;
    public int Length;
    public int Id;
    public bool IsLocked;
    public bool IsHidden;

    public ChartLayout()
    {
    }
   public void SetId(int id)
    {
      this.Id = id;
    }


  }
#endregion

#endregion
