using UnityEngine;

public class FpsCounter : MonoBehaviour
{
    double updateInterval = 1;
    /// <summary>
    /// Returned by GetFPS until the first interval ends; check HasFPS before relying on it.
    /// </summary>
    double fps = 15;

    private double accum = 0;    // FPS accumulated over the interval
    private int frames = 0;      // Frames drawn over the interval
    private double timeleft;     // Left time for current interval
    private double lastSample;
    int gotIntervals = 0; 

    // ------------------------------------------------------------
    // SCREEN POSITION & LABEL
    // ------------------------------------------------------------

    Rect _labelRect;
    public Vector2 topLeftCornerPercent = new Vector2(0f, 0.0f);
    Vector2  _screenSize;
    /// <summary>
    /// Screen sizes are whole pixels, so any one-pixel change exceeds this.
    /// </summary>
    float    _epsilon = 0.0000001f;
    string   _labelString = "FPS: N/A";
    
    void Start()
    {
        timeleft = updateInterval;
        lastSample = Time.realtimeSinceStartup;
        _screenSize = new Vector2(Screen.width, Screen.height);

        _labelRect.width  = 100;
        _labelRect.height = 20;

        UpdateLabelRectPosition();
    }

    double GetFPS()
    {
        return fps;
    }

    bool HasFPS()
    {
        // 2 is simply 'a number that works'. We need to throw out at least
        // the first interval, which is huuuuge, and maybe the next one.
        // One is not enough in Android, two always is.
        return gotIntervals > 2;
    }

    void Update()
    {
        ++frames;

        // Sample
        double newtime  = Time.realtimeSinceStartup;
        // Wall-clock time since the previous frame, so intervals do not depend on Time.timeScale.
        double timepassed = newtime - lastSample;
        lastSample = newtime;

        // Interval
        timeleft -= timepassed;

        // Add the current amount of frames per deltatime to accum
        accum += 1/timepassed;

        // Interval ended -> update GUI text and start new interval
        if (timeleft <= 0.0)
        {
            // display two fractional digits (f2 format)
            fps = accum / frames;
            // fps is the mean of per-frame rates, not frames over time: frames of 0.01 s and 0.02
            // s give (100 + 50) / 2 = 75, not 2 / 0.03 ≈ 66.7.
            _labelString = string.Format("FPS: {0:F2}", fps);

            // Time past zero is dropped, so each interval lasts at least updateInterval.
            timeleft = updateInterval;
            accum = 0;
            frames = 0;
            gotIntervals++;

            // A resize is only noticed at interval end, so the label can lag it by up to one
            // interval.
            if (DidScreenSizeChange())
            {
                _screenSize = new Vector2(Screen.width, Screen.height);
                UpdateLabelRectPosition();
            }
        }
    }

    void OnValidate()
    {
        UpdateLabelRectPosition();
    }

    bool DidScreenSizeChange()
    {
        return (Mathf.Abs(_screenSize.x - Screen.width) > _epsilon ||
               (Mathf.Abs(_screenSize.y - Screen.height) > _epsilon));
    }

    void UpdateLabelRectPosition()
    {
        float width  = _screenSize.x;
        float height = _screenSize.y;

        // The position is a screen fraction, pulled back so the 100x20 rect stays inside: width
        // 800 with x 0.95 gives 760, moved to 700.
        _labelRect.x = width * topLeftCornerPercent.x;
        if (_labelRect.x + _labelRect.width > width)
        {
            _labelRect.x = width - _labelRect.width;
        }
        else if (_labelRect.x < 0)
        {
            _labelRect.x = 0f;
        }

        _labelRect.y = height * topLeftCornerPercent.y;
        if (_labelRect.y + _labelRect.height > height)
        {
            _labelRect.y = height - _labelRect.height;
        }
        else if (_labelRect.y < 0)
        {
            _labelRect.y = 0f;
        }
    }

    void OnGUI()
    {
        GUI.Label(_labelRect, _labelString);
    }
}
