// SEO slugs on the Create Page page (English): the URL name follows the title, as a slug.
function SeoSlug(title) {
    return title.toLowerCase().replace(/[^a-z0-9]+/g, "-").replace(/^-+|-+$/g, "");
}
window.onload = function () {
    var title, urlName, inputs = document.getElementsByTagName("input");
    for (var i = 0; i < inputs.length; i++) {
        if (/titleTextBox$/.test(inputs[i].id)) title = inputs[i];
        if (/urlNameTextBox$/.test(inputs[i].id)) urlName = inputs[i];
    }
    if (title && urlName)
        title.onkeyup = function () { urlName.value = SeoSlug(title.value); };
};
