// A página do launcher: conversa com a janela pelo window.chrome.webview.
var web = window.chrome.webview;
var musica = new Audio('/som/musica.mp3');
musica.loop = true;

function $(id) { return document.getElementById(id); }
function tocar(audio) { audio.play().catch(function () {}); }
function novo(tag, texto, pai) {
  var elemento = pai.appendChild(document.createElement(tag));
  elemento.textContent = texto;
  return elemento;
}
function mostrar(vista) {
  $('login').hidden = vista !== 'login';
  $('contas').hidden = vista !== 'contas';
  $('erro').textContent = '';
}

web.addEventListener('message', function (e) {
  var m = e.data;
  if (m.tipo === 'inicio') {
    document.body.classList.toggle('fundo', m.fundo);
    m.noticias.forEach(function (noticia, i) {
      var artigo = novo('article', '', $('noticias'));
      if (noticia.imagem) novo('img', '', artigo).src = '/arte/noticia/' + i;
      novo('h2', noticia.titulo, artigo);
      novo('p', noticia.texto, artigo);
    });
    $('email').value = m.email || '';
    mostrar('login');
  } else if (m.tipo === 'contas') {
    $('conta-email').textContent = m.email;
    $('lista').textContent = '';
    m.contas.forEach(function (nome, i) {
      var rotulo = novo('label', nome, $('lista'));
      var escolha = rotulo.insertBefore(document.createElement('input'), rotulo.firstChild);
      escolha.type = 'radio';
      escolha.name = 'conta';
      escolha.value = i;
      escolha.checked = i === m.ultima;
    });
    mostrar('contas');
  } else if (m.tipo === 'erro') {
    $('erro').textContent = m.mensagem;
    tocar(new Audio('/som/erro.mp3'));
  }
});

document.addEventListener('click', function (e) {
  if (e.target.tagName !== 'BUTTON') return;
  tocar(new Audio('/som/pop.mp3'));
  tocar(musica);
});
$('entrar').onclick = function () {
  web.postMessage({ acao: 'entrar', email: $('email').value, senha: $('senha').value });
};
$('jogar').onclick = function () {
  var escolhida = document.querySelector('input[name=conta]:checked');
  if (escolhida) web.postMessage({ acao: 'jogar', conta: Number(escolhida.value) });
};
$('sair').onclick = function () {
  web.postMessage({ acao: 'sair' });
  mostrar('login');
};

tocar(musica);
web.postMessage({ acao: 'iniciar' });
