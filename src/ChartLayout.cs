/*
 * Holds one chart's settings in public fields: a date and time split into six parts, three flags,
 * a kind, a size and an id that SetId sets.
 */
#region Public Classes
#region Chart Layout Class
  public sealed class ChartLayout
  {
    public int Year;
    public int Month;
    public int Day;
    public int Hour;
    public int Minute;
    public int Second;
    public bool IsSelectable;
    public int Kind;
    public int Size;
    public int Id;
    public bool UsesMiles;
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
