// Кнопки data-copy: копируют свой текст в буфер обмена. Скрипт можно подключить дважды:
// одна и та же функция не вешается повторно.
window.hubCopy ??= async event => {
    const button = event.target.closest?.('[data-copy]');
    if (!button) return;
    try {
        await navigator.clipboard.writeText(button.dataset.copy);
    } catch {
        // Без https буфер обмена браузера закрыт: копирует старый способ.
        const area = Object.assign(document.createElement('textarea'), { value: button.dataset.copy });
        document.body.append(area);
        area.select();
        document.execCommand('copy');
        area.remove();
    }
    button.dataset.was ??= button.textContent;
    button.textContent = 'Скопировано';
    setTimeout(() => button.textContent = button.dataset.was, 1500);
};
document.addEventListener('click', window.hubCopy);
