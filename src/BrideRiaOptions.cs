using System;
using System.Reflection;
using UnityEngine;

[System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
public class StoreInProfile: Attribute { public StoreInProfile() { } }

public class BrideRiaOptions : IgSingletonClassic<BrideRiaOptions>
{
    public readonly int musicVolumeMin = 0;
    public readonly int musicVolumeMax = 10;
    [StoreInProfile]
    public int musicVolume = 8;

    public readonly int sfxVolumeMin = 0;
    public readonly int sfxVolumeMax = 10;
    [StoreInProfile]
    public int sfxVolume = 8;

    public readonly int guiSoundVolumeMin = 0;
    public readonly int guiSoundVolumeMax = 10;
    [StoreInProfile]
    public int guiSoundVolume = 8;

    public readonly int animationSpeedMin = 1;
    public readonly int animationSpeedMax = 3;
    [StoreInProfile]
    public int animationSpeed = 2;

    [StoreInProfile]
    public bool vibrationEnabled = true;

    [StoreInProfile]
    public bool suppressTutorialWarning = false;

    [StoreInProfile]
    public int showInfographics = 2; // 0-None, 1-Some, 2-Full

    [StoreInProfile]
    public bool showAllyWalkRadius = true;
    [StoreInProfile]
    public bool showEnemyWalkRadius = true;
    [StoreInProfile]
    public bool showAllyAttackRange = true;
    [StoreInProfile]
    public bool showEnemyAttackRange = true;
    [StoreInProfile]
    public bool showAllyCanAttackCells = true;
    [StoreInProfile]
    public bool showAllyCloseAttack = true;	//Близкие атаки
    [StoreInProfile]
    public bool showEnemyVisibilityRadius = true;
    [StoreInProfile]
    public bool showSpentAp = true;

    [StoreInProfile]
    public string language = "undefined";

	[StoreInProfile]
	public bool showDebugDeviceInfo = false;

	[StoreInProfile]
    public bool playMainMenuUnitsAnimations = true;
	[StoreInProfile]
	public bool saveTwitterPrefs = true;
	[StoreInProfile]
	public bool saveFacebookPrefs = true;
	[StoreInProfile]
	public bool saveInICloud = true;
	[DoNotSerialize]
	public bool hasAndroidVibration = true;
    
	public string[] secretSkills = new string[0]; 

	[StoreInProfile]
	public bool fastAI = false;


	public BrideRiaOptions()
	{
        Load();
	}

	public event Action OnChangeOptions;

    private void Load()
    {
        Debug.Log("Options loading");

        foreach (var field in (this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)))
		{
			if (!Attribute.IsDefined(field, typeof(StoreInProfile)))
				continue;

			if (!PlayerPrefs.HasKey(field.Name))
				continue;

            if (field.FieldType == typeof(bool))
            {
                field.SetValue(this, PlayerPrefs.GetInt(field.Name, 1) == 0 ? false : true);
            } else if (field.FieldType == typeof(int))
            {
                field.SetValue(this, PlayerPrefs.GetInt(field.Name));
            } else if (field.FieldType == typeof(string))
            {
                field.SetValue(this, PlayerPrefs.GetString(field.Name));
            }
            else
            {
                Debug.LogError("Unsupported field type " + field.FieldType.FullName);
            }
        }

		if(language == "undefined" ||  String.IsNullOrEmpty(language))
		{
			language =  Application.systemLanguage.ToString();
			if(String.IsNullOrEmpty(language))
				language = "ENGLISH";
		}
    }

	public void ChangeOptionsEvent()
	{
		if (OnChangeOptions != null) OnChangeOptions();
	}

    public void Save()
    {
		ChangeOptionsEvent();

        Debug.Log("Options saving");

        foreach (var field	 in (this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)))
		{
			if (!Attribute.IsDefined(field, typeof(StoreInProfile)))
			{
				continue;
			}

            if (field.FieldType == typeof(bool))
            {
                PlayerPrefs.SetInt(field.Name, (bool)field.GetValue(this) == true ? 1 : 0);
            }
            else if (field.FieldType == typeof(int))
            {
                PlayerPrefs.SetInt(field.Name, (int)field.GetValue(this));
            }
            else if (field.FieldType == typeof(string))
            {
                PlayerPrefs.SetString(field.Name, (string)field.GetValue(this));
            }
            else
            {
                Debug.LogError("Unsupported field type " + field.FieldType.FullName);
            }            
        }
    }

    public void Reset()
    {
        foreach (var field in (this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)))
        {
			if (!Attribute.IsDefined(field, typeof(StoreInProfile)))
			{
				continue;
			}

            PlayerPrefs.DeleteKey(field.Name);
        }
		
        Debug.Log("Options reset");
    }
	
	public bool mustVibrate => IsVibrationSupported() && vibrationEnabled;

	public bool IsVibrationSupported()
	{
	// В Андроїді не перевіряємо чі є vibrator - щоб він завжди показувався в налаштуваннях
	#if UNITY_ANDROID
		return true;
	#else
		return false;
	#endif
	}
	
	public float runSpeed
    {
        get
        {
            switch(IgSingletonClassic<BrideRiaOptions>.instance.animationSpeed)
            {
                default:
                case 1:
                    return 1f;
                case 2:
                    return 1.5f;
                case 3:
                    return 2f;
            }
        }
    }

    public void SetShowInfo(int v)
	{
		if (v == 0 || v == 2)
		{
			bool val = v == 2;
			showAllyAttackRange = val;
			showAllyCanAttackCells = val;
			showAllyCloseAttack = val;
			showAllyWalkRadius = val;
			showEnemyAttackRange = val;
			showEnemyVisibilityRadius = val;
			showEnemyWalkRadius = val;
			showSpentAp = val;
		}
		showInfographics = v;
	}

    public void UpdateShowInfo()
    {
		BrideRiaOptions opts = IgSingletonClassic<BrideRiaOptions>.instance;
		int cnt = (opts.showAllyAttackRange ? 1 : 0) + (opts.showAllyCanAttackCells ? 1 : 0) + (opts.showAllyCloseAttack ? 1 : 0) + (opts.showAllyWalkRadius ? 1 : 0) + 
				  (opts.showEnemyWalkRadius ? 1 : 0) + (opts.showEnemyAttackRange ? 1 : 0) + (opts.showEnemyVisibilityRadius ? 1 : 0) + (opts.showSpentAp ? 1 : 0);
		if (cnt == 0)
		{
			showInfographics = 0;
			return;
		}
		if (cnt == 8)
		{
			showInfographics = 2;
			return;
		}
		if (cnt > 0 && cnt < 8)
		{
			showInfographics =	1;
		}
	}
}
