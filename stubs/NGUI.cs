// Stand-in for the NGUI widgets that src/ calls (UILabel, UIButtonColor, UIButton, UIProgressBar,
// UIScrollView, UIPanel, UICamera, EventDelegate). In place of a renderer, a widget prints its
// object's name and its new text, value or state when that changes: the console is the screen.
using System;
using System.Collections.Generic;
using UnityEngine;

static class WidgetScreen
{
    public static void Show(Component widget, string shown)
    {
        Console.WriteLine("[" + widget.gameObject.name + "] " + shown);
    }
}

public class UILabel : MonoBehaviour
{
    public class AnchorPoint
    {
        public int absolute;
    }

    string m_text = "";
    public Color color = Color.white;
    public AnchorPoint rightAnchor = new AnchorPoint();

    public string text
    {
        get { return m_text; }
        set
        {
            if (m_text == value)
                return;
            m_text = value;
            WidgetScreen.Show(this, value);
        }
    }

    /// <summary>Twenty pixels a line of text.</summary>
    public int height
    {
        get { return 20 * m_text.Split('\n').Length; }
    }
}

public class UIButtonColor : MonoBehaviour
{
    public enum State
    {
        Normal,
        Disabled
    }
}

public class UIButton : UIButtonColor
{
    public List<EventDelegate> onClick = new List<EventDelegate>();
    State m_state = State.Normal;

    public void SetState(State state, bool immediate)
    {
        if (m_state == state)
            return;
        m_state = state;
        WidgetScreen.Show(this, state.ToString());
    }

    /// <summary>A click reaches onClick only while the button, and its collider if it has one, are enabled.</summary>
    public void OnClick()
    {
        Collider collider = GetComponent<Collider>();
        if (enabled && (collider == null || collider.enabled))
            EventDelegate.Execute(onClick);
    }
}

public class UIProgressBar : MonoBehaviour
{
    float m_value;

    public float value
    {
        get { return m_value; }
        set
        {
            if (value.ToString("0.00") != m_value.ToString("0.00"))
                WidgetScreen.Show(this, value.ToString("0.00"));
            m_value = value;
        }
    }
}

public class UIPanel : MonoBehaviour
{
}

public class UIScrollView : MonoBehaviour
{
    /// <summary>The box around the labels placed under the scroll view.</summary>
    public Bounds bounds
    {
        get
        {
            float top = 0f, bottom = 0f;
            bool any = false;
            foreach (Transform child in transform.children)
            {
                UILabel label = child.GetComponent<UILabel>();
                if (label == null)
                    continue;
                float y = child.localPosition.y;
                top = any ? Math.Max(top, y) : y;
                bottom = any ? Math.Min(bottom, y - label.height) : y - label.height;
                any = true;
            }
            return new Bounds(Vector3.zero, new Vector3(0f, top - bottom, 0f));
        }
    }

    public void UpdatePosition()
    {
    }

    public void ResetPosition()
    {
    }
}

/// <summary>Raises onScreenResize on the first frame that sees a new screen size.</summary>
public class UICamera : MonoBehaviour
{
    public delegate void OnScreenResize();
    public static OnScreenResize onScreenResize;
    int m_width, m_height;

    void Awake()
    {
        m_width = Screen.width;
        m_height = Screen.height;
    }

    void Update()
    {
        if (m_width == Screen.width && m_height == Screen.height)
            return;
        m_width = Screen.width;
        m_height = Screen.height;
        onScreenResize?.Invoke();
    }
}

public class EventDelegate
{
    public delegate void Callback();
    Callback m_callback;

    public static void Add(List<EventDelegate> list, Callback callback)
    {
        list.Add(new EventDelegate { m_callback = callback });
    }

    public static void Execute(List<EventDelegate> list)
    {
        foreach (EventDelegate eventDelegate in list.ToArray())
            eventDelegate.m_callback();
    }
}
