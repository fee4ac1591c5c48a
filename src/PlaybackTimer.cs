using System;

/// <summary>
/// This class conatins the functionality for a stopwatch.
/// </summary>
internal sealed class PlaybackTimer
{
    #region private member variables
    private int maxTime = 0;
    private float currentTime = 0;
    public bool LoopCompleted = false;
    private float speed = 1.0f;
    private System.DateTime startTime;
    private double startValue = 0;
    public bool AtBoundary  = false;
    private string[] speedNames = new string[] {"Rush","Fast","Normal","Slow","Super Slow","Quick Step (Slow Czech)","Close Match Pace (Medium)","Very Slow (Slow Dutch)"};
    private float[] speedFactors = new float[] {0.01f,0.3f,0.5f,1.0f,2.0f,5.0f,10.0f,20.0f};
    public int SpeedIndex = 3;
    #endregion
    #region constructor

    #endregion

    #region public Methods
    /// <summary>
    /// Returns if Stop watch is in pause mode or not.
    /// </summary>
    /// <returns>True incase watch is in pause mode.</returns>
    public bool IsPaused()
    {
        // Index 0 is the pause step, and AdvancePosition ignores elapsed time there.
        if (this.SpeedIndex == 0)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Records the current time as the start of the running interval.
    /// </summary>
    public void UpdateTimestamp()
    {
        this.startTime = System.DateTime.Now;
        this.startValue = this.currentTime;

    }
    /// <summary>
    /// Sets the max time for clock.
    /// </summary>
    /// <param name="tmax"></param>
    public void SetDuration(int tmax)
    {
        this.maxTime = tmax;
    }
    /// <summary>
    /// Returns the max time for the watch.
    /// </summary>
    /// <returns></returns>
    public int GetDuration()
    {
        return this.maxTime;
    }

    /// <summary>
    /// Resets the speed of the stop watch.
    /// </summary>
    public void ResetSpeed()
    {
        this.UpdateTimestamp();
        this.speed = 1.0f;
        this.SpeedIndex = 3;
    }
    /// <summary>
    /// Changes the direction, or else steps the speed up.
    /// </summary>
    /// <param name="dirOfReplay">just forward or backward call to change time.</param>
    public void SpeedUp(int dirOfReplay)
    {
        // Rebases the interval so the new speed applies only from now, not to time already
        // elapsed.
        this.UpdateTimestamp();
        // A direction opposite the current sign only reverses, and the step stays unchanged.
        if (dirOfReplay * this.speed < 0)
        {
            this.speed = this.speed * -1;
            return;
        }
        this.SpeedIndex++;
        if (this.SpeedIndex >= this.speedFactors.Length)
        {
            this.SpeedIndex = this.speedFactors.Length - 1;
        }
        // Keeps the direction sign while taking the magnitude from the new step.
        this.speed = Math.Sign(this.speed) * this.speedFactors[this.SpeedIndex];
    }
    /// <summary>
    /// Changes the direction, or else steps the speed down.
    /// </summary>
    /// <param name="dirOfReplay">just forward or backward call to change time.</param>
    public void SlowDown(int dirOfReplay)
    {
        this.UpdateTimestamp();
        if (dirOfReplay * this.speed < 0)
        {
            this.speed = this.speed * -1;
            if (this.SpeedIndex == 0)
            {
                // Reversing while paused queues a single step in the new direction.
                this.AtBoundary = true;
            }
            return;
        }
        this.SpeedIndex--;
        if (this.SpeedIndex < 0)
        {
            this.SpeedIndex = 0;
            // Stepping below pause queues one single step in the current direction.
            this.AtBoundary = true;
        }
        this.speed = Math.Sign(this.speed) * this.speedFactors[this.SpeedIndex];
    }
    /// <summary>
    /// Returns the current time in stop watch.
    /// </summary>
    /// <returns>return time in an int.</returns>
    public int GetPosition()
    {
        return (int)currentTime;
    }
    /// <summary>
    /// Advances the time in watch.
    /// </summary>
    /// <returns>Time at current of the watch.</returns>
    public int AdvancePosition()
    {
        System.DateTime dt = System.DateTime.Now;
        TimeSpan ts = dt.Subtract(startTime);
        double totalms = ts.TotalMilliseconds;
        // At factor 1 the units are tenths of a second. 1500 ms at factor 0.5 gives 1500 / 200 =
        // 7.5 units.
        double time = (totalms) / ((100.0f) / speed);
        if (SpeedIndex != 0)
        {

            // Measured from the rebased start, then truncated to whole units.
            this.currentTime = (int)(this.startValue + time);
        }
        else
        {
            // While paused, only a queued step moves the position, by one unit, and the flag is
            // then cleared.
            if (this.AtBoundary)
            {
                if (this.speed < 0)
                {
                    this.currentTime -= 1;
                }
                else
                {
                    this.currentTime += 1;
                }
            }
            this.AtBoundary = false;
        }
        // Wraps forward to 0 and flags the loop. Rewinding past 0 wraps to the last unit without
        // flagging. With a duration of 0 every call wraps and flags. Each wrap rebases the
        // interval, so the next advance counts on from the wrapped position.
        if (this.currentTime >= this.maxTime)
        {
            this.currentTime = 0;
            this.LoopCompleted = true;
            this.UpdateTimestamp();
        }
        if(this.currentTime<0)
        {
            this.currentTime = this.maxTime - 1;
            this.UpdateTimestamp();
        }
        return (int)currentTime;
    }
    /// <summary>
    /// Gets the current time on the clock.
    /// </summary>
    /// <returns>Format mm:ss</returns>
    public string GetPositionText()
    {
        int centi = (int)currentTime;
        // Position is in tenths of a second, so 754 gives 75 s, shown as 01:15.
        int seconds = centi / 10;
        int minutes = seconds/60;
        seconds = seconds - minutes*60;
        return string.Format("{0:00}:{1:00}", minutes, seconds);
    }
    /// <summary>
    /// Gets the max time of the clock.
    /// </summary>
    /// <returns>Format mm:ss</returns>
    public string GetDurationText()
    {
        int centi = this.maxTime;
        int seconds = centi / 10;
        int minutes = seconds / 60;
        seconds = seconds - minutes * 60;
        return string.Format("{0:00}:{1:00}", minutes, seconds);
    }
    /// <summary>
    /// Sets the current running time on watch.
    /// </summary>
    /// <param name="time">Time that needs to be set.</param>
    public void SetPosition(int time)
    {
        // Rebased so the next advance counts from the new position.
        this.currentTime = time;
        this.UpdateTimestamp();
    }
    /// <summary>
    /// Get the current speed at which watch is running.
    /// </summary>
    /// <returns></returns>
    public float GetSpeed()
    {
        return speed;
    }
    /// <summary>
    /// Returns the replay speed at which stop watch is running.
    /// </summary>
    /// <returns>return speed in string.</returns>
    public string GetSpeedText()
    {
        string dirval;
        // Speed is never zero, since every factor is nonzero, so the sign alone gives the
        // direction.
        if (this.speed > 0)
        {
            dirval = "Forward ";
        }
        else
        {
            dirval = "Rewind ";
        }
        dirval += this.speedNames[this.SpeedIndex];
        return dirval;
    }
    /// <summary>
    /// Returns the current play state of stop watch.
    /// </summary>
    /// <returns>return string.</returns>
    public string GetPlayLabel()
    {
        if (this.SpeedIndex == 0)
        {
            return "Pause";
        }
        return "Play";
    }
    /// <summary>
    /// Returns the action that toggles the current play state.
    /// </summary>
    /// <returns>return a string</returns>
    public string GetActionLabel()
    {
        if (this.SpeedIndex == 0)
        {
            return "Play";
        }
        return "Pause";
    }
    /// <summary>
    /// Get if the stop watch is reaching its destination.
    /// </summary>
    /// <returns>returns true incase the time is reached.</returns>
    public bool ConsumeLoopCompleted()
    {
        // Read and clear, so each wrap is reported once.
        bool chk = LoopCompleted;
        this.LoopCompleted = false;
        return chk;
    }
    #endregion
} 
