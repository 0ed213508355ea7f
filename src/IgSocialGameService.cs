/// <summary>
/// Reports whether sign-in succeeded.
/// </summary>
public delegate void IgSocialGameServiceAuthenticationCallback(bool success);

public interface IgSocialGameService
{
    /// Событие попытки авторизации     
    event IgSocialGameServiceAuthenticationCallback TryToAuthenticationCallback;

    /// Узнать залогирован ли пользователь в данный момент    
    bool loggedIn
    {
        get;
    }
    
    /// Имя локального игрока
    string playerName
    {
        get;
    }

    /// <summary>
    /// The return value and onFinish both report on the sign-in attempt.
    /// </summary>
    bool Login(System.Action<bool> onFinish);
        
    void UnLogin();
    
    bool ShowAchievements();

    bool ShowLeaderBoards();
}
