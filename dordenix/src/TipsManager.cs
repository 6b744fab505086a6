/*
 * Shows a tip that slides upward and then hides, advancing the text actor's actions by hand each
 * frame while the text is visible.
 */
using Gdx;
using Gdx.Actions;
using UnityEngine;
using UnityEngine.UI;

using BizzyBeeGames;

public class TipsManager : SingletonComponent<TipsManager>
{
	public Gdx.Actor textActor;

	private Text text;
	protected override void Awake()
	{
		text = textActor.GetComponent<Text>();
	}

	public void Show(string tip)
	{
		// Blank or whitespace-only tips are ignored and leave any running tip as it is.
		if(string.IsNullOrWhiteSpace(tip)|| string.IsNullOrEmpty(tip))
		{
			return;
		}
		text.gameObject.SetActive(true);
		text.text = tip;
		text.transform.localPosition = new Vector3(0, -300, 0);
		// Clearing first restarts the slide when a new tip arrives mid-animation.
		textActor.clearActions();
		// Rises 250 units over 3 from y -300 to -50, then hides.
		textActor.addAction(Actions.sequence(Actions.moveBy(0,250,3),Actions.run(Disable)));
	}

	void Disable()
	{
		text.gameObject.SetActive(false);
	}

	void Update()
	{
		if(text.gameObject.activeSelf)
		{
			// The actor's actions advance only here, so they stop once the text is hidden.
			textActor.act(Time.deltaTime);
		}
	}
}
