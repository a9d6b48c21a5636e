/*
 * Picks the error page's title, heading and explanation from the response code passed to OnGet.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BackupManager.Hub.Pages;

/// <summary>
/// A null code matches neither the listed codes nor the &lt; 500 arm, so it gets the same generic
/// text as 500 and above; 400, for example, gets the numbered wording.
/// </summary>
public sealed class ErrorModel : PageModel
{
    /// <summary>
    /// These defaults show only if OnGet never runs, because its switch ends in a catch-all arm and
    /// so replaces all three values.
    /// </summary>
    public string Title { get; private set; } = "Ошибка";
    public string Heading { get; private set; } = "Что-то пошло не так";
    public string Explanation { get; private set; } = string.Empty;

    /// <summary>
    /// Один шаблон на все заглушки: текст выбирается по коду ответа.
    /// </summary>
    public void OnGet(int? code) => (Title, Heading, Explanation) = code switch
    {
        404 => ("Страницы нет", "Такой страницы здесь нет",
            "Проверьте адрес: разделы центра открываются по ссылкам в шапке."),
        403 => ("Нет доступа", "Этот раздел закрыт",
            "Раздел виден только администратору центра — войдите под его паролем."),
        401 => ("Нужен вход", "Сначала нужно войти",
            "Раздел закрыт паролем администратора центра."),
        < 500 => ($"Ошибка {code}", $"Запрос вернул код {code}",
            "Что именно случилось, записано в журнал центра."),
        _ => ("Ошибка", "Центр не смог показать эту страницу",
            "Что именно случилось, записано в журнал центра. Остальные разделы "
            + "продолжают работать."),
    };
}
